/*
 * Base view model for a table module that lists every entity of one type and opens editor
 * documents for them. FillItems loads all rows through a short-lived CsbehereDbContext into Items.
 * Context buttons and a row double-click lead to append, clone, edit, delete, print and refresh
 * actions, and Editable, which is derived from AccessLevels, gates the changing ones. Editors
 * opened from here report back through OnSave, and ItemSaved then reloads the whole list. Deletion
 * runs in its own context and transaction, closes the affected editors, and only afterwards
 * removes the rows from Items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CSBeHereEFModel;
using Lantavex.Base.Annotations;
using Lantavex.Entity;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using Csbehere.Dialogs;
using Csbehere.Dialogs.ExceptionViewer;
using Csbehere.Main;
using Csbehere.Utils;
using Z.EntityFramework.Plus;

namespace Csbehere.Modules
{
    public abstract class TableVMBaseNew<ItemClass, EntityFactory, ItemEditViewClass, ItemEditViewModelClass, CanDeleteResultClass> :
        IHasContextButtons, INotifyPropertyChanged, ICanSelect<ItemClass>, IModuleWithAccessControl
        where ItemClass : class, IKeyEquatable<ItemClass>
        where EntityFactory : IEntityFactory<ItemClass>, new()
        where ItemEditViewClass : Lantavex.UI.Desktop.UserControlBase, new()
        where ItemEditViewModelClass : ItemVMPreBaseNew<ItemClass, EntityFactory>
        where CanDeleteResultClass : CanDeleteResult
    {
        protected abstract string GenericTitle { get; }

        protected abstract CanDeleteResultClass DeleteWarning(); // What do we wanna delete could be wanted to know


        public IEnumerable<short> AccessLevels { get; set; }

        /// <summary>
        /// Editing rights exist only when AccessLevels contains the value 1. This flag gates
        /// insert, delete and clone, and it is copied into each editor opened for edit.
        /// </summary>
        private bool Editable => AccessLevels.Contains((short)1);


        private ObservableCollection<ItemClass> items;

        public ObservableCollection<ItemClass> Items
        {
            get { return items; }
            set
            {
                items = value;
                OnPropertyChanged();
            }
        }

        private ItemClass selectedItem;

        public ItemClass SelectedItem
        {
            get { return selectedItem; }
            set { SetProperty(ref selectedItem, value); }
        }

        /// <summary>
        /// SelectItem writes this property to push a selection to the view. The property raises
        /// nothing by itself, so SelectItem raises the notifications manually.
        /// </summary>
        public object SelectedItemSetter { get; set; }

        IList _selectedItems;

        public IList SelectedItems
        {
            get
            {
                return _selectedItems;
            }
            set
            {
                if (_selectedItems != value)
                {
                    _selectedItems = value;
                    OnPropertyChanged();
                }
            }
        }

        public IEnumerable<ItemClass> SelectedItemsTyped => SelectedItems.Cast<ItemClass>();

        public ICommand EditItem { get; private set; }


        /// <summary>
        /// Both edit commands show a not-found message when the record has disappeared. FillItems
        /// runs last, after the commands exist; because it is a virtual call from the constructor,
        /// an override runs before any derived constructor body.
        /// </summary>
        private TableVMBaseNew(IEnumerable<ColumnInfo> columns)
        {
            PrintReport = new RelayCommand<object>(o =>
            {
                List<ColumnInfo> all = columns.ToList();
                ColumnInfo[] result;
                if (!new CSWatchIt.Dialogs.VyberMultiAnc.VyberMultiAnc().Execute(Properties.Labels.SloupceKTisku,
                    all,
                    (DataTemplate)Application.Current.FindResource("ColumnInfoTemplate"),
                    all, out result)) return;

                // The report gets the default collection view of Items, which is the view a
                // control bound directly to Items also uses, together with the columns chosen in
                // the dialog.
                var doc = DocumentManager.FindOrCreateDocument_DDC<GenericReportV>();

                // ReSharper disable once PossibleMultipleEnumeration
                doc.InitReport(DocumentManager.GetTitleOfDocumentWithVM(this), CollectionViewSource.GetDefaultView(Items), result);
            });

            EditItem = new RelayCommand(
                () =>
                {
                    // Single throws unless exactly one item is selected; CanEditSelected keeps the
                    // command disabled otherwise.
                    if (!TryOpenDetailForEdit(SelectedItemsTyped.Single()))
                        MessageBox.Show(Properties.Labels.PrvekNenalezen);
                },
                () => CanEditSelected);

            DataGridRowDoubleClickCommand =
                new RelayCommand<ItemClass>(i =>
                    {
                        if (!TryOpenDetailForEdit(i))
                            MessageBox.Show(Properties.Labels.PrvekNenalezen);
                    },
                    CanEditSpecific);


            FillItems();
        }






        ~TableVMBaseNew()
        {
        }

       

        /// <summary>
        /// Reuses an open editor whose CurrentItem has the same key; otherwise CreateForEdit builds
        /// a new one with the table's Editable flag and a save callback.
        /// </summary>
        protected bool TryOpenDetailForEdit(ItemClass item)
        {
            try
            {
                DocumentManager.FindOrCreateDocument_EDC<ItemEditViewClass, ItemVMPreBaseNew<ItemClass, EntityFactory>>(
                    vm => item.KeyEquals(vm.CurrentItem),
                    null,
                    () =>
                    {
                        var odv = ItemVMPreBaseNew<ItemClass, EntityFactory>.CreateForEdit(typeof(ItemEditViewModelClass), item);
                        odv.Editable = Editable;
                        odv.OnSave += ItemSaved;
                        return odv;

                    });
            }
            catch (TargetInvocationException ex) when (ex.InnerException is ItemNotFoundException)
            {
                // Only a missing record, which arrives wrapped in TargetInvocationException, maps
                // to false; any other exception propagates.
                return false;
            }

            return true;
        }




        /// <summary>
        /// The column sequence is a lazy projection of the grid's columns, so each print run
        /// re-reads the grid's current columns through ToList.
        /// </summary>
        public TableVMBaseNew(DataGrid maingrid) : this(maingrid.Columns.Select(c => new ColumnInfo(c)))
        {
        }



        /// <summary>
        /// Every row is materialized into the new collection while the context is open. The
        /// entities are no longer tracked once the context is disposed, and assigning Items raises
        /// a change notification.
        /// </summary>
        protected virtual void FillItems()
        {
            using (var ctx = new CsbehereDbContext())
            {
                var coll = ctx.Set<ItemClass>();
                Items = new ObservableCollection<ItemClass>(coll);
            }
        }

       

        protected virtual void RemoveItemsFromDB(CsbehereDbContext ctx, List<ItemClass> items, CanDeleteResultClass deleteinfos)
        {
            // ORs the key predicates of all items together; keys A, B and C give A OR B OR C.
            // First throws on an empty list; the delete command's CanDelete requires at least one
            // selected item.
            var pred = items.First().GetKeyComparer();
            foreach (var i in items.Skip(1))
                pred = pred.OrElse(i.GetKeyComparer());

            // A batch delete from Z.EntityFramework.Plus that runs directly in the database.
            // Taking Count + 1 lets an extra match show up: for 3 items, either 4 or 2 deleted
            // rows differs from 3 and throws, and RemoveSelectedItems catches that before Commit.
            var deleted = ctx.Set<ItemClass>().Where(pred).Take(items.Count + 1).Delete();
            if (deleted != items.Count)
                throw new ApplicationException(string.Format(Properties.Labels.SmazaniSelhalo, deleted, items.Count));
        }

        protected virtual void AfterRemoveItem(ItemClass item)
        {
            Items.Remove(item);
        }

        public virtual string TabTitle => GenericTitle;


        internal void RemoveSelectedItems()
        {
            CanDeleteResultClass deleteinfos = DeleteWarning();
            if (!deleteinfos.CanDelete) return;

            // Runs only after DeleteWarning allowed the deletion; its result is also handed on to
            // RemoveItemsFromDB.
            AppBusyManager.SetBusyState();


            // podporujeme jedine tridy, ktere implementuji IKeyEquatable (ma je EF)
            var toberemoved = SelectedItemsTyped.ToList();

            // The selection is snapshotted with ToList first, so closing editors and removing rows
            // from Items cannot change the list while it is processed.
            using (var ctx = new CsbehereDbContext())
            {
                using (TransactionForNotifications tr = ctx.BeginTransaction())
                {
                    try
                    {
                        RemoveItemsFromDB(ctx, toberemoved, deleteinfos);

                    }
                    catch (Exception exc)
                    {
                        // The user sees the exception and the method returns before Commit, so no
                        // editor is closed and Items stays unchanged.
                        ExceptionViewerPrompt.PromptUserAsync(exc, Csbehere.Properties.Labels.NelzeSmazatZobrazitDetaily, null, ExceptionPropagation.LogAndBT);
                        return;
                    }
                    // The batch Delete bypasses the change tracker, so tracked changes here can
                    // only come from an override that altered entities without saving them.
                    if (ctx.ChangeTracker.HasChanges()) // detect forgotten SaveChanges()
                        throw new Exception("RemoveItemsFromDB incorrect - leaves changes in context!");


                    tr.Commit();
                }

                // close all EditorWindows with vm editing item, which should be removed

                foreach (var item in toberemoved)
                {
                    // Editors hold entities from their own contexts, so they are matched by key
                    // rather than by reference.
                    DocumentManager.CloseDocumentsByVM<ItemEditViewModelClass>(vm => item.KeyEquals(vm.CurrentItem));
                }
            }

            // after transaction commit!!
            foreach (var item in toberemoved)
            {
                AfterRemoveItem(item);
            }
        }




        /// <summary>
        /// additionalinit runs after Editable and the OnSave subscription are set, so the caller
        /// can adjust the new editor last.
        /// </summary>
        protected void OpenDetailForAppend(Action<ItemEditViewModelClass> additionalinit = null)
        {
            if (!Editable) // no append for viewers - primitive
                throw new InvalidOperationException("Table is not Editable");

    

            DocumentManager.CreateDocument_EDC<ItemEditViewClass, ItemVMPreBaseNew<ItemClass, EntityFactory>>(() =>
            {
                var odv = (ItemEditViewModelClass) ItemVMPreBaseNew<ItemClass, EntityFactory>.CreateForCreate(typeof(ItemEditViewModelClass));
                odv.Editable = true;
                odv.OnSave += ItemSaved;
                additionalinit?.Invoke(odv);
                return odv;

            });
        }

        /// <summary>
        /// No access check happens here; the clone button guards it with CanClone, which needs
        /// Editable and exactly one selected item.
        /// </summary>
        protected void OpenDetailForClone(ItemClass item)
        {
            DocumentManager.CreateDocument_EDC<ItemEditViewClass, ItemVMPreBaseNew<ItemClass, EntityFactory>>(() =>
            {
                var odv = ItemVMPreBaseNew<ItemClass, EntityFactory>.CreateForDuplicate(typeof(ItemEditViewModelClass), item);
                odv.Editable = true;
                odv.OnSave += ItemSaved;
                return odv;
            });
        }


        [UsedImplicitly]
        public ICommand DataGridRowDoubleClickCommand { get; }


        protected virtual void CreateContextButtons(List<ButtonData> list)
        {
            var RemoveSelectedItemsCommand = new RelayCommand<object>(o => RemoveSelectedItems(), o => CanDelete);
            var RefreshDataCommand = new RelayCommand<object>(o => RefreshData());

            list.Add(new ButtonData { Command = new RelayCommand<object>(o => OpenDetailForAppend(), o => CanInsert), Label = Properties.Labels.Novy, Drawing = (Drawing)Application.Current.FindResource("DG_New"), Key = Key.N, Modifiers = ModifierKeys.Control });

            // The duplicate button is added only when ItemClass implements IDuplicatable for
            // CsbehereDbContext, and this is decided once when the buttons are built.
            if (typeof(IDuplicatable<CsbehereDbContext, ItemClass>).IsAssignableFrom(typeof(ItemClass)))
                list.Add(new ButtonData { Command = new RelayCommand<object>(o => OpenDetailForClone(SelectedItemsTyped.Single()), o => CanClone), Label = Properties.Labels.Duplikovat, Drawing = (Drawing)Application.Current.FindResource("_045_copyDrawingGroup") });

            list.AddRange(new[] {
                    new ButtonData{Command=EditItem, Label=Properties.Labels.Upravit,Drawing=(Drawing)Application.Current.FindResource("DG_Edit"),Key=Key.F2 },
                    new ButtonData{Command=RemoveSelectedItemsCommand,Label=Properties.Labels.Smazat, Drawing=(Drawing)Application.Current.FindResource("DG_Delete"), KeyGesture=new KeyGesture(Key.Delete, ModifierKeys.Control)},
                    new ButtonData{Command=PrintReport,Label=Properties.Labels.Tisk,Drawing=(Drawing)Application.Current.FindResource("_085_printerDrawingGroup"),KeyGesture=new KeyGesture(Key.P,ModifierKeys.Control)},
                    new ButtonData{Command=RefreshDataCommand, Label=Properties.Labels.Aktualizovat,Drawing=(Drawing)Application.Current.FindResource("DG_Refresh"), Key=Key.F5},
                });
        }

        List<ButtonData> _contextButtons;
        /// <summary>
        /// The list is built on first read and cached, so CreateContextButtons overrides run once
        /// per instance.
        /// </summary>
        public IEnumerable<ButtonData> ContextButtons
        {
            get
            {
                if (_contextButtons == null)
                {
                    _contextButtons = new List<ButtonData>();
                    CreateContextButtons(_contextButtons);
                }


                return _contextButtons;
            }
        }



        internal virtual bool CanInsert => Editable;
        internal virtual bool CanDelete => SelectedItems.Count > 0 && Editable;

        /// <summary>
        /// True only with exactly one selected item that CanEditSpecific accepts; the default
        /// accepts every item.
        /// </summary>
        internal bool CanEditSelected => SelectedItems.Count == 1 && CanEditSpecific(SelectedItemsTyped.Single());
        internal virtual bool CanEditSpecific(ItemClass i) => true;

        internal virtual bool CanClone => SelectedItems.Count == 1 && Editable;

        /// <summary>
        /// Any editor save reloads the whole table, which replaces Items and every entity reference
        /// held in it.
        /// </summary>
        private void ItemSaved(object sender, EventArgs e)
        {
            FillItems();
        }



        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses object.Equals, so assigning an equal value raises nothing and returns false.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }



        ICommand PrintReport = null;


        public void SelectItem(ItemClass value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Looks the item up by key in Items. If it is absent, the method reloads once and
            // retries, and it gives up with a message when the record is still missing.
            // SingleOrDefault throws if two entries share the key.
            var realitem = items.SingleOrDefault(i => value.KeyEquals(i));
            if (realitem == null)
            {
                FillItems();
                realitem = items.SingleOrDefault(i => value.KeyEquals(i));
                if (realitem == null)
                {
                    MessageBox.Show(Properties.Labels.ZaznamNenalezen);
                    return;
                }
            }

            // Setting null and notifying first makes bound targets see a change even when realitem
            // equals the previous value.
            SelectedItemSetter = null;
            OnPropertyChanged(nameof(SelectedItemSetter));

            SelectedItemSetter = realitem; // fresh item from our DataContext
            OnPropertyChanged(nameof(SelectedItemSetter));

            // Asks WPF to re-query CanExecute, so selection-dependent buttons update immediately.
            CommandManager.InvalidateRequerySuggested();
        }

        public void RefreshData()
        {
            FillItems();
        }
    }
}
