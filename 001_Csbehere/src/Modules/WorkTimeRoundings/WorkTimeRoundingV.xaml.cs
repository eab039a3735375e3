/*
 * Edits one rounding and its activity transformations in the item view model's database context.
 * The activities and week schedules are loaded once and handed to each transformation dialog. Add
 * puts a transformation on the rounding only when the dialog confirms, and Remove deletes it from
 * the context. Each command needs Editable, and XForms is re-read after every change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CSBeHereEFModel;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;

namespace Csbehere.Modules.WorkTimeRoundings
{
    public partial class WorkTimeRoundingV : UserControlBase
    {
        public WorkTimeRoundingV()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Edits a rounding and its activity transformations.
    /// </summary>
    public class WorkTimeRoundingVM : ItemVMBase<worktimerounding>
    {
        private activityxform selectedXForm;

        public WorkTimeRoundingVM()
        {
            Activities = dbctx.activities.OrderBy(a => a.name).ToList();
            WeekSchedules = dbctx.weekschedules.OrderBy(w => w.name).ToList();
            AddXForm = new RelayCommand(() =>
            {
                // A new transformation starts with no condition and belongs to the rounding only
                // after the dialog is confirmed.
                var ax = new activityxform { condition = ActivityXFormCondition.NONE };
                if (EditXForm(ax))
                {
                    CurrentItem.activityxforms.Add(ax);
                    // XForms builds a new list on each read, so the grid refreshes only when this
                    // notification is raised.
                    RaisePropertyChanged(nameof(XForms));
                }
            }, () => Editable);
            ChangeXForm = new RelayCommand(() => EditXForm(SelectedXForm), () => Editable && SelectedXForm != null);
            RemoveXForm = new RelayCommand(() =>
            {
                dbctx.Set<activityxform>().Remove(SelectedXForm);
                RaisePropertyChanged(nameof(XForms));
            }, () => Editable && SelectedXForm != null);
        }

        public override string TabTitle => "Zaokrouhlení: " + CurrentItem?.name;
        public List<activity> Activities { get; }
        public List<weekschedule> WeekSchedules { get; }
        /// <summary>
        /// Built as a fresh list ordered by id, so changes to the collection appear only after a
        /// notification.
        /// </summary>
        public IEnumerable<activityxform> XForms => CurrentItem.activityxforms.OrderBy(ax => ax.activityxformid).ToList();
        public activityxform SelectedXForm { get => selectedXForm; set => SetProperty(ref selectedXForm, value); }
        public ICommand AddXForm { get; }
        public ICommand ChangeXForm { get; }
        public ICommand RemoveXForm { get; }

        private bool EditXForm(activityxform ax)
            => new EditActXFormV { Owner = System.Windows.Application.Current.MainWindow, DataContext = new EditActXFormVM(Activities, WeekSchedules) { ActivityXForm = ax } }.ShowDialog() == true;
    }
}
