/*
 * Lists work time changes made between StartDate and EndDate and lets the user authorize either
 * one change or every shown change that is not yet authorized. FillItems replaces the view model's
 * own context and reloads the items whenever either date changes. The default view of Items is
 * filtered to the checked people and refreshed when that set changes. Authorization goes through a
 * database procedure, after which the affected entities are reloaded from that same context.
 */
using Lantavex.UI.Generic;
using CSBeHereEFModel;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows.Media;
using CSDesktopUI;
using System.Windows.Input;
using Csbehere.CommonControls;
using System.Collections.Specialized;
using System.Windows.Data;
using Csbehere.Properties;
using System.Windows;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.WorkTimeChangesOverview
{
    /// <summary>
    /// Interaction logic for WorkTimeChangesOverviewV.xaml
    /// </summary>
    [WorkTimeChangesModuleInfo]
    public partial class WorkTimeChangesOverviewV : UserControl
    {
        public WorkTimeChangesOverviewV()
        {
            InitializeComponent();
            DataContext = new WorkTimeChangesOverviewVM(maingrid);
        }

        private void maingrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling the grid can change which row is current, so the commands' CanExecute is
            // re-evaluated.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    class WorkTimeChangesModuleInfo : ModuleInfoAttribute
    {
        public WorkTimeChangesModuleInfo() : base("WorkTimeChanges", TreePositions.Vyhodnoceni.Prehledy, Labels.ZmenyPracovniDoby, AccessLevelNames.Simple) { }
    }



    class WorkTimeChangesOverviewVM : TableVMBase<worktimechange, WorkTimeChangeV, WorkTimeChangeVM>, IDisposable
    {
        /// <summary>
        /// Holds the ids of people whose changes the logged-in person may authorize, and is rebuilt
        /// on each FillItems.
        /// </summary>
        private HashSet<int> ChangablePersons;

        private SuppressableObservableCollection<person> _checkedPeople = new SuppressableObservableCollection<person>();
        public SuppressableObservableCollection<person> CheckedPeople => _checkedPeople;

        public WorkTimeChangesOverviewVM(DataGrid maingrid) : base(maingrid) {
            _checkedPeople.CollectionChanged += checkedPeople_CollectionChanged;
        }

        private void checkedPeople_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Refreshing makes the view reapply FilterPeople after a person is checked or
            // unchecked.
            System.Windows.Data.CollectionViewSource.GetDefaultView(Items).Refresh();
        }

        protected override string GenericTitle => Labels.ZmenyPracovniDoby;

        CsbehereDbContext _ctx;

        private DateTime startdate = DateTime.Today.AddMonths(-1);
        private DateTime enddate = DateTime.Today;

        protected override void FillItems()
        {
            // Each reload gets a fresh context, so entities from an earlier date range are not
            // mixed in.
            _ctx?.Dispose();
            _ctx = new CsbehereDbContext();
            // The upper bound is exclusive, so the whole end day is included: if EndDate is 10
            // March 00:00, madeat must be before 11 March 00:00.
            var enddateplus1 = EndDate.AddDays(1);
            Items = new System.Collections.ObjectModel.ObservableCollection<worktimechange>(_ctx.worktimechanges.Where(
                a=>a.madeat>=StartDate && a.madeat<enddateplus1)
                .Include(w => w.presauth.person)
                .Include(w => w.person1)
                .Include(w => w.person2)
                .Include(w => w.area)
                .Include(w => w.activity)
                .OrderByDescending(w => w.madeat));
            // Without a logged-in person, every person's changes count as changeable.
            if (App.LoggedPersonId.HasValue)
                ChangablePersons = new HashSet<int>(_ctx.GetPersonsWithChangablePassPresence(App.LoggedPersonId.Value).Select(p => p.relatedpersonid));
            else // lze si prohlížet všechny
                ChangablePersons = new HashSet<int>(_ctx.persons.Select(p => p.personid));
            // A new collection gets a new default view, so the handler is attached to it on each
            // reload.
            System.Windows.Data.CollectionViewSource.GetDefaultView(Items).CollectionChanged += (s, e) => IsTableEmpty = System.Windows.Data.CollectionViewSource.GetDefaultView(Items).IsEmpty;
        }

        private bool _isTableEmpty;
        public bool IsTableEmpty
        {
            get => _isTableEmpty;
            // The authorize-all button depends on this flag, so its command state is requeried
            // when the flag changes.
            set { if (SetProperty(ref _isTableEmpty, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        protected override void RemoveItemsFromDB(CsbehereDbContext ctx, List<worktimechange> wtc)
        {
            throw new NotSupportedException();
        }

        public DateTime StartDate
        {
            get => startdate;
            set
            {
                startdate = value;
                FillItems();
                OnPropertyChanged(nameof(StartDate));
            }
        }

        public DateTime EndDate
        {
            get => enddate;
            set
            {
                enddate = value;
                FillItems();
                OnPropertyChanged(nameof(EndDate));
            }
        }

        /// <summary>
        /// These properties have no setter and are never assigned, so they stay false and the table
        /// allows no inserts or deletes.
        /// </summary>
        internal override bool CanDelete { get; }
        internal override bool CanInsert { get; }

        protected override bool DeleteWarning()
        {
            return false;
        }


        /// <summary>
        /// A change passes only if its person is checked, so when this filter is applied and no one
        /// is checked, no rows are shown.
        /// </summary>
        public Predicate<object> FilterPeople => obj => _checkedPeople.Any(cp => cp.personid == ((worktimechange)obj).personid);

        public void Dispose()
        {
            _ctx.Dispose();
        }

        protected override void CreateContextButtons(List<ButtonData> list)
        {
            base.CreateContextButtons(list);

            list.Add(new ButtonData
            {
                Label = Labels.AutorizovatVse,
                Command = new RelayCommand(() => AuthorizeAll(), () => !IsTableEmpty),
                Image = (DrawingImage)App.Current.FindResource("_273_checkmarkDrawingImage")
            });
        }

        private void AuthorizeAll()
        {
            // Works on the default view, so only rows that pass the filter and have no presauthid
            // are authorized.
            var wtcs = System.Windows.Data.CollectionViewSource.GetDefaultView(Items).Cast<worktimechange>().Where(wtc => !wtc.presauthid.HasValue).ToArray();
            if (!wtcs.Any())
            {
                MessageBox.Show(Labels.VsechnyZmenyAutorizovany);
                return;
            }
            else
            {
                // The first format argument is the number of distinct people and the second is the
                // number of changes: three changes by two people show 2 and 3.
                if (MessageBox.Show(String.Format(Labels.OpravduAutorizovatVseZobrazene + System.Environment.NewLine + Labels.Lide_Parametr + System.Environment.NewLine + Labels.Prezence_Parametr, wtcs.Select(wtc => wtc.personid).Distinct().Count(), wtcs.Length), Labels.PotvrzeniAutorizace, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    AuthorizeWTCs(wtcs);
            }
        }

        private RelayCommand<worktimechange> _authorizeCommand;
        /// <summary>
        /// The command is created on first use and is enabled only for a non-null change that is
        /// unauthorized and belongs to a person in ChangablePersons.
        /// </summary>
        public RelayCommand<worktimechange> AuthorizeCommand => _authorizeCommand ?? (_authorizeCommand = new RelayCommand<worktimechange>(authorizeChange, (w) => w != null && ChangablePersons.Contains(w.personid) && !w.presauthid.HasValue));

        private void authorizeChange(worktimechange wtc)
        {
            // The end time is shown only when the change has one.
            var dodatek = wtc.enddatetime.HasValue ? String.Format(Labels.Do_Parametru, wtc.enddatetime) : ""; 

            if (MessageBox.Show(String.Format(Labels.OpravduPotvrditPrezenciOdDo, wtc.person2.firstnamelastname, wtc.startdatetime, dodatek), Labels.PotvrzeniZmenyPracDoby, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                AuthorizeWTCs(wtc);
            }
        }

        private void AuthorizeWTCs(params worktimechange[] wtcs)
        {
            // The procedure gets the change ids, an empty second id array and the logged-in
            // person's id, which may be null.
            _ctx.TestAndAuthorizePresences(wtcs.Select(wtc => wtc.worktimechangeid).ToArray(), new int[] { }, App.LoggedPersonId);
            foreach (var entry in wtcs.Select(wtc => _ctx.Entry(wtc)))
            {
                // The procedure changes rows outside the tracked entities, so each change and its
                // presauth reference are reloaded to show the new authorization.
                entry.Reload();
                entry.Reference(w => w.presauth).Load();
            }
        }
    }
}
