/*
 * Base view model for a module that lists every row of one entity set in a grid and opens detail
 * documents to insert, clone or edit rows. The constructor wires the print, edit and row
 * double-click commands, then loads Items through FillItems. ContextButtons builds the toolbar
 * lazily through the overridable CreateContextButtons. Detail view models come from the abstract
 * CreateVM and are shown through FindOrCreateView, and a save in any of them reloads the whole
 * list. Deletion asks DeleteWarning and DeleteCheck, deletes through the abstract
 * RemoveItemsFromDB inside a transaction, then closes matching detail documents and removes the
 * items from Items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using Lantavex.Entity;
using Lantavex.Base.Annotations;
using Lantavex.UI.Desktop;
using System.Reflection;
using CSBeHereEFModel;
using Csbehere.Utils;
using Lantavex.UI.Generic;
using Z.EntityFramework.Plus;
using Csbehere.Dialogs.ExceptionViewer;

namespace Csbehere.Modules
{
    public abstract class TableVMBaseAnc<ItemClass> : IHasContextButtons, INotifyPropertyChanged, IModuleWithAccessControl
        where ItemClass : class, new()
    {
        private ObservableCollection<ItemClass> items;
        private ItemClass selectedItem;
        /// <summary>
        /// Set from outside; SelectedItemsTyped, CanDelete, CanClone and CanEditSelected all read
        /// it, so it must be assigned before any of them is evaluated.
        /// </summary>
        private IList _selectedItems;

        private ICommand PrintReport;
        /// <summary>
        /// Assigned only through DataGridToPrint; PrintReport reads its Columns, so a grid must be
        /// supplied before printing.
        /// </summary>
        private DataGrid dataGridToPrint;

        public IEnumerable<short> AccessLevels { get; set; }

        /// <summary>
        /// Evaluated on every use, so AccessLevels must be set before any command query or detail
        /// open.
        /// </summary>
        private bool Editable => AccessLevels.Contains((short)1); // 1 = insert,edit,del

        public ObservableCollection<ItemClass> Items
        {
            get { return items; }
            set
            {
                items = value;
                OnPropertyChanged("Items");
            }
        }

        public ItemClass SelectedItem
        {
            get { return selectedItem; }
            set { SetProperty(ref this.selectedItem, value, "SelectedItem"); }
        }

        /// <summary>
        /// Written only by SelectItem.
        /// </summary>
        public object SelectedItemSetter { get; set; }

        #region effective count of selected items
        public IList SelectedItems
        {
            get
            {
                return this._selectedItems;
            }
            set
            {
                if (this._selectedItems != value)
                {
                    this._selectedItems = value;
                    this.OnPropertyChanged("SelectedItems");
                }
            }
        }

        public IEnumerable<ItemClass> SelectedItemsTyped
        {
            get
            {
                // Cast throws InvalidCastException if the list holds anything that is not an
                // ItemClass.
                return SelectedItems.Cast<ItemClass>();
            }
        }
        #endregion

        public ICommand EditItem { get; private set; }

        public DataGrid DataGridToPrint
        {
            set
            {
                dataGridToPrint = value;
            }
        }

        protected TableVMBaseAnc()
        {
            /* tisk */
            PrintReport = new RelayCommand<object>(
            o =>
            {
                // Every grid column is offered and also preselected; the dialog hands back the
                // chosen subset in dlgresult.
                var columninfoarray = dataGridToPrint.Columns.Select(c => new ColumnInfo(c)).ToList();
                ColumnInfo[] dlgresult;
                // A false result from the dialog cancels printing.
                if (!new CSWatchIt.Dialogs.VyberMultiAnc.VyberMultiAnc().Execute(
                        caption: Properties.Labels.SloupceKTisku,
                        selectables: columninfoarray,
                        template: Application.Current.FindResource("ColumnInfoTemplate") as DataTemplate,
                        selected: columninfoarray,
                        r: out dlgresult))
                {
                    return;
                }
                var gr = DocumentManager.FindOrCreateDocument_DDC<GenericReportV>();
                // Passes the default collection view of Items, the one WPF shares with controls
                // bound directly to that collection, together with this document's title.
                gr.InitReport(DocumentManager.GetTitleOfDocumentWithVM(this), CollectionViewSource.GetDefaultView(Items), dlgresult);
            });

            EditItem = new RelayCommand(
                () => { if (!TryOpenDetailForEdit(SelectedItemsTyped.Single())) { MessageBox.Show(Properties.Labels.PrvekNenalezen); }; },
                () => CanEditSelected);

            DataGridRowDoubleClickCommand = new RelayCommand<ItemClass>(
                i => { if (!TryOpenDetailForEdit(i)) { MessageBox.Show(Properties.Labels.PrvekNenalezen); }; },
                i => CanEditSpecific(i));

            // Runs inside the base constructor, before any derived constructor body, so a
            // FillItems override cannot rely on state set in those bodies.
            FillItems();
        }

        [Obsolete("use parameterless constructor and MainGridStyleNew")]
        protected TableVMBaseAnc(DataGrid maingrid)
            : this()
        {
            DataGridToPrint = maingrid;
        }

        ~TableVMBaseAnc()
        {
        }

        #region detail ops
        /// <summary>
        /// Returns false only for ItemNotFoundException; the callers in this class then show
        /// PrvekNenalezen, and other exceptions propagate.
        /// </summary>
        protected bool TryOpenDetailForEdit(ItemClass item)
        {
            try
            {
                // An open detail whose view model contains the item is reused. Otherwise the
                // creator builds an edit view model with the current Editable flag and hooks
                // OnSave, so a save reloads the list.
                FindOrCreateView(
                    vm => vm.Contains(item),
                    null,
                    () =>
                    {
                        IItemVM<ItemClass> vm = CreateVM();
                        vm.InitEdit(item, Editable);
                        vm.OnSave += ItemSaved;
                        return vm;
                    });
            }
            catch (ItemNotFoundException)
            {
                // pokud se nenajde, vratime false, aby si to volajici pripadne vyresili po svem
                return false;
            }

            return true;
        }

        protected virtual void FillItems()
        {
            // A short-lived context per load: the ObservableCollection constructor enumerates the
            // set at once, so Items is filled before the context is disposed.
            using (var ctx = new CsbehereDbContext())
            {
                DbSet<ItemClass> set = ctx.Set<ItemClass>();
                Items = new ObservableCollection<ItemClass>(set);
            }
        }

        protected virtual void ApplyRemovedItems(IEnumerable<ItemClass> removeditems)
        {
            foreach (var i in removeditems)
                Items.Remove(i);
        }

        public virtual string TabTitle { get { return GenericTitle; } }

        [Obsolete("Use DeleteCheck instead")]
        protected virtual bool DeleteWarning()
        {
            return true;
        }

        /// <summary>
        /// dostatecna kontrola na to jestli sme si jisti
        /// </summary>
        protected virtual bool DeleteCheck(IEnumerable<ItemClass> items)
        {
            return true;
        }

        internal void RemoveSelectedItems()
        {
            // Snapshot taken first, so the checks, the delete, the document closing and the
            // removal all work on the same fixed set.
            var lst = SelectedItemsTyped.ToList();

            // DeleteWarning is asked first; either check returning false cancels before any
            // database work.
            if (!DeleteWarning() || !DeleteCheck(lst))
            {
                return;
            }

            AppBusyManager.SetBusyState();
            using (var ctx = new CsbehereDbContext())
            using (var t = ctx.BeginTransaction())
            {
                try
                {
                    // Any exception is shown through ExceptionViewerPrompt, and the method returns
                    // before Commit, leaving Items and open documents as they were.
                    RemoveItemsFromDB(ctx, lst);
                }
                catch (Exception e)
                {
                    ExceptionViewerPrompt.PromptUserAsync(e, Properties.Labels.NelzeSmazatZobrazitDetaily, null, ExceptionPropagation.LogAndBT);
                    return;
                }

                // RemoveItemsFromDB must delete without leaving tracked changes. If it leaves any,
                // this throws outside the catch and Commit is not reached.
                if (ctx.ChangeTracker.HasChanges()) throw new Exception("RemoveItemsFromDB incorrect - leaves changes in context!");
                t.Commit();
            }

            // Only after the commit are detail documents showing a deleted item closed and the
            // items taken out of Items.
            foreach (var item in lst)
                DocumentManager.CloseDocumentsByVM<IItemVM<ItemClass>>(vm => vm.Contains(item));

            ApplyRemovedItems(lst);
        }

        protected void OpenDetailForAppend()
        {
            // The Novy button is already disabled through CanInsert; this guard covers direct
            // calls.
            if (!Editable) throw new InvalidOperationException("Table is not Editable");

            // The finder never matches, so the initializer is never reached and the creator
            // supplies a fresh insert view model.
            FindOrCreateView(
                _ => false,
                _ => { throw new InvalidOperationException("can't be found!"); },
                () =>
                {
                    var vm = CreateVM();
                    vm.InitInsert();
                    vm.OnSave += ItemSaved;
                    return vm;
                });
        }

        /// <summary>
        /// Unlike OpenDetailForAppend, this method does not check Editable itself; the Duplikovat
        /// button gates it through CanClone.
        /// </summary>
        protected void OpenDetailForClone(ItemClass item)
        {
            FindOrCreateView(
                _ => false,
                _ => { throw new InvalidOperationException("can't be found!"); },
                () =>
                {
                    var vm = CreateVM();
                    vm.InitClone(item);
                    vm.OnSave += ItemSaved;
                    return vm;
                });
        }
        #endregion

        #region ContextButtons

        protected virtual void CreateContextButtons(List<ButtonData> list)
        {
            var CommandRemoveSelectedItems = new RelayCommand<object>(
               o => RemoveSelectedItems(),
               o => CanDelete);
            var CommandRefreshData = new RelayCommand<object>(
                o => RefreshData());

            list.Add(new ButtonData()
            {
                Command = new RelayCommand<object>(
                    o => OpenDetailForAppend(),
                    o => CanInsert),
                Label = Properties.Labels.Novy,
                Drawing = Application.Current.FindResource("DG_New") as Drawing,
                Key = Key.N, Modifiers = ModifierKeys.Control,
            });

            /* clone */
            if (typeof(IDuplicatable<CsbehereDbContext, ItemClass>).IsAssignableFrom(typeof(ItemClass)))
            {
                // This button exists only when ItemClass implements IDuplicatable for
                // CsbehereDbContext, a check made once when the list is built.
                list.Add(new ButtonData()
                {
                    Command = new RelayCommand(() => OpenDetailForClone(SelectedItemsTyped.Single()), () => CanClone),
                    Label = Properties.Labels.Duplikovat,
                    Drawing = Application.Current.FindResource("_045_copyDrawingGroup") as Drawing,
                });
            }

            // Edit reuses the shared EditItem command, so F2 and a row double-click both go
            // through CanEditSpecific.
            list.AddRange(new[] {
                new ButtonData()
                {
                        Command = EditItem,
                        Label = Properties.Labels.Upravit,
                        Drawing = Application.Current.FindResource("DG_Edit") as Drawing,
                        Key = Key.F2,
                    },
                new ButtonData()
                {
                    Command =CommandRemoveSelectedItems,
                    Label = Properties.Labels.Smazat,
                    Drawing = Application.Current.FindResource("DG_Delete") as Drawing,
                    Key = Key.Delete,
                    Modifiers = ModifierKeys.Control,
                },
                new ButtonData()
                {
                    Command = PrintReport,
                    Label = Properties.Labels.Tisk,
                    Drawing =  Application.Current.FindResource("_085_printerDrawingGroup") as Drawing,
                    Key = Key.P, Modifiers = ModifierKeys.Control,
                },
                new ButtonData()
                {
                    Command = CommandRefreshData,
                    Label = Properties.Labels.Aktualizovat,
                    Drawing = Application.Current.FindResource("DG_Refresh") as Drawing,
                    Key = Key.F5,
                } });
        }

        public IEnumerable<ButtonData> ContextButtons
        {
            get
            {
                // Built on first read and cached, so a CreateContextButtons override runs once per
                // view model, after construction has finished.
                if (_contextButtons == null)
                {
                    _contextButtons = new List<ButtonData>();
                    CreateContextButtons(_contextButtons);
                }

                return _contextButtons;
            }
        }

        // normal overrides (which don't maintain special access control) should override this property
        internal virtual bool CanInsert => Editable;
        // normal overrides (which don't maintain special access control) should override this property
        internal virtual bool CanDelete => SelectedItems.Count > 0 && Editable;

        /// <summary>
        /// By default every item is editable; an override restricts both the edit button and row
        /// double-click.
        /// </summary>
        internal virtual bool CanEditSpecific(ItemClass i) => true;

        internal virtual bool CanClone => SelectedItems.Count == 1 && Editable;
        /// <summary>
        /// &amp;&amp; short-circuits, so Single() runs only when exactly one item is selected.
        /// </summary>
        internal bool CanEditSelected => SelectedItems.Count == 1 && CanEditSpecific(SelectedItemsTyped.Single());
        #endregion

        /// <summary>
        /// Every save in a detail reloads the whole list from the database rather than updating one
        /// row.
        /// </summary>
        private void ItemSaved(object sender, EventArgs e)
        {
            FillItems();
        }

        #region INotifyPropertyChanged
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            // Object.Equals handles null on either side; an equal value raises no notification and
            // returns false.
            if (Object.Equals(storage, value))
                return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        private List<ButtonData> _contextButtons;

        #region abstract members
        protected abstract IItemVM<ItemClass> CreateVM();
        protected abstract void FindOrCreateView(Func<IItemVM<ItemClass>, bool> finder, Action<IItemVM<ItemClass>> foundinitializer, Func<IItemVM<ItemClass>> notfoundcreator);
        protected abstract void RemoveItemsFromDB(CsbehereDbContext ctx, List<ItemClass> items);
        protected abstract string GenericTitle { get; }
        #endregion

        /// <summary>
        /// pokud bychom chteli aktualizovat obsah my
        /// </summary>
        public void RefreshData() { FillItems(); }

        public ICommand DataGridRowDoubleClickCommand { get; }

        protected void SelectItem(Func<ItemClass, bool> comparer)
        {
            // SingleOrDefault throws if the comparer matches more than one item.
            var v = Items.SingleOrDefault(comparer);
            if (v == null)
            {
                // A miss triggers one reload, which covers rows added since the last FillItems; a
                // second miss shows ZaznamNenalezen and leaves the selection unchanged.
                FillItems(); // just in case
                v = Items.SingleOrDefault(comparer);
                if (v == null)
                {
                    MessageBox.Show(Properties.Labels.ZaznamNenalezen);
                    return;
                }
            }

            // Clearing and then setting SelectedItemSetter, each followed by a notification, makes
            // bindings see a change even when v is already the selected item.
            SelectedItemSetter = null;
            OnPropertyChanged("SelectedItemSetter");
            SelectedItemSetter = v;
            OnPropertyChanged("SelectedItemSetter");
            // Makes WPF re-query CanExecute, so the toolbar buttons follow the new selection at
            // once.
            CommandManager.InvalidateRequerySuggested();
        }
    }

}
