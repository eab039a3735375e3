/*
 * Base for a single-item editor that works on one entity held in its own database context. One of
 * InitInsert, InitClone or InitEdit must run once before use. Each stores MyState and CurrentItem
 * through InternalInit, and Editable, IsNew, CanSave and Save throw while the state is still
 * Uninitialized. A successful save turns an insert into an edit, and refreshing rebuilds the
 * editor from the database and swaps it into its document.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CSBeHereEFModel;
using Lantavex.Base.Annotations;
using Lantavex.Entity;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using Csbehere.Main;

namespace Csbehere.Modules
{
    /// <summary>
    ///  Predek pro Vm pro ItemEdit
    /// </summary>
    public abstract class ItemVMPreBase<T> : DBBasedVM_WithNotifications, IItemVM<T>, INotifyContextSaved
        where T : class, IKeyEquatable<T>, new()
    {
        /// <summary>
        /// Set only by InternalInit and Save; each Init method requires it to still be
        /// Uninitialized.
        /// </summary>
        ItemEditorState MyState;


        /// <summary>
        /// Editing and Inserting allow changes and Viewing does not; CanSave reads this property,
        /// so it also throws before initialization.
        /// </summary>
        public bool Editable
        {
            get
            {
                switch (MyState)
                {
                    case ItemEditorState.Editing:
                    case ItemEditorState.Inserting:
                        return true;
                    case ItemEditorState.Viewing:
                        return false;
                    case ItemEditorState.Uninitialized:
                        throw new InvalidOperationException("item editor not initialized yet");
                    default:
                        throw new InvalidOperationException("Unexpected item editor state");
                }
            }
        }

        public bool IsNew
        {
            get
            {
                switch (MyState)
                {
                    case ItemEditorState.Inserting:
                        return true;
                    case ItemEditorState.Viewing:
                    case ItemEditorState.Editing:
                        return false;
                    case ItemEditorState.Uninitialized:
                        throw new InvalidOperationException("item editor not initialized yet");
                    default:
                        throw new InvalidOperationException("Unexpected item editor state");
                }
            }
        }



        // textbox se focusuje pri zobrazeni
        public bool FocusMainControl
        {
            get { return true; }
            set
            {
                RaisePropertyChanged(nameof(FocusMainControl));
            }
        }

        virtual protected void DoSetCurrentItem(T value)
        {
            currentItem = value;
        }

        protected T currentItem;
        public T CurrentItem
        {
            get
            {
                return currentItem;
            }

            set
            {
                // Reference comparison: assigning the same instance calls no hook and raises no
                // notification.
                if (currentItem != value)
                {
                    DoSetCurrentItem(value);
                    RaisePropertyChanged(nameof(CurrentItem));
                }
            }
        }


        /// <summary>
        /// Re-reads the entity by key from this editor's dbctx, so edits go to its own tracked
        /// instance and not to the caller's object. The result is null when no row matches, and
        /// SingleOrDefault throws if the key matches several rows.
        /// </summary>
        virtual protected T TryGetItemForEdit(T a)
        {
            var pred = a.GetKeyComparer();
            var x = dbctx.Set<T>().SingleOrDefault(pred);
            return x;
        }





        public Lantavex.UI.Generic.RelayCommand _addAnotherItem;





        virtual protected T CreateNewItem()
        {
            return new T();
        }

 
        /// <summary>
        /// State is set before CurrentItem, so handlers of the CurrentItem notification already see
        /// the new Editable and IsNew values.
        /// </summary>
        void InternalInit(ItemEditorState itemEditorState, T itemforedit)
        {
            MyState = itemEditorState;
            CurrentItem = itemforedit;
            FocusMainControl = true;
        }

        public void InitInsert()
        {
            if (CurrentItem != null || MyState != ItemEditorState.Uninitialized)
                throw new InvalidOperationException("Editor already initialized");


            var ni = CreateNewItem();
            // Added to dbctx so that a later save inserts it.
            dbctx.Set<T>().Add(ni);
            InternalInit(ItemEditorState.Inserting, ni);
        }

        public void InitClone(T tobecloned)
        {
            if (tobecloned == null)
                throw new ArgumentNullException(nameof(tobecloned));

            if (CurrentItem != null || MyState != ItemEditorState.Uninitialized)
                throw new InvalidOperationException("Editor already initialized");


            // The cast throws InvalidCastException when T does not implement IDuplicatable; the
            // copy is made against this editor's dbctx.
            var ni = ((IDuplicatable<CsbehereDbContext, T>)tobecloned).Duplicate(dbctx);
            InternalInit(ItemEditorState.Inserting, ni);
        }


        public void InitEdit(T a, bool editable)
        {
            if (a == null)
                throw new ArgumentNullException(nameof(a));

            if (CurrentItem != null || MyState != ItemEditorState.Uninitialized)
                throw new InvalidOperationException("Editor already initialized");


            var editme = TryGetItemForEdit(a);

            if (editme == null)
            {
                // RefreshMyself relies on this exception to detect a record that was deleted in
                // the meantime.
                throw new ItemNotFoundException();
            }

            InternalInit(editable ? ItemEditorState.Editing : ItemEditorState.Viewing, editme);
        }



        protected override bool CanSave()
        {
            return base.CanSave() && Editable;
        }

        protected override bool Save()
        {

            // State changes only after the base save succeeded; otherwise the result is false and
            // the state stays as it was. Example: the first save of a new item moves Inserting to
            // Editing, so IsNew turns false and the Refresh button is enabled.
            if (base.Save())
            {
                switch (MyState)
                {
                    case ItemEditorState.Viewing:
                        throw new ApplicationException("saving, when viewing?!");
                    case ItemEditorState.Uninitialized:
                        throw new ApplicationException("saving, when unintialized?!");
                    case ItemEditorState.Inserting:
                        MyState = ItemEditorState.Editing;
                        return true;
                    case ItemEditorState.Editing:
                        return true;
                    default:
                        throw new InvalidOperationException("unexpected item editor state");
                }
            }

            return false;
        }


        protected virtual void RefreshMyself()
        {
            if (CurrentItem == null)
                throw new InvalidOperationException("cannot refresh empty editing");

            // Activator.CreateInstance needs a public parameterless constructor on the concrete
            // derived type, because this base constructor is protected.
            var ni = (ItemVMPreBase<T>)Activator.CreateInstance(this.GetType()) ?? throw new ApplicationException("Nepodarilo se vytvorit kopii sebe sama");

            try
            {
                // The replacement reloads the record by key in its own context with the same
                // Editable flag. If the record is gone, the user is told and this editor stays as
                // it was.
                ni.InitEdit(CurrentItem, Editable);
            }
            catch (ItemNotFoundException)
            {
                MessageBox.Show(Properties.Labels.AktualizaceNemozna);
                return;
            }

            // ni receives this instance through CopyOnSave before ReplaceDocumentContent puts ni
            // in its place in the document.
            ni.CopyOnSave(this);
            DocumentManager.ReplaceDocumentContent(this, ni);

            MainWindow.RefreshContextButtons();

        }


        protected override void CreateContextButtons(List<ButtonData> list)
        {
            base.CreateContextButtons(list);

            // Refresh is disabled while inserting, because an unsaved item has no row to reload;
            // F5 triggers it.
            list.Add(new ButtonData { Command = new RelayCommand(RefreshMyself, () => !IsNew), Label = Csbehere.Properties.Labels.Aktualizovat, Drawing = (Drawing)Application.Current.FindResource("DG_Refresh"), Key = Key.F5 });

        }


        /// <summary>
        /// Matches the given item against the edited item by key, not by reference.
        /// </summary>
        bool IItemVM<T>.Contains(T item)
        {
            return item.KeyEquals(CurrentItem);
        }


        protected ItemVMPreBase()
        {

        }

        /// <summary>
        /// Saves first and, only on success, starts a fresh insert in the same editor. It calls
        /// InternalInit directly and so bypasses the once-only check of InitInsert.
        /// </summary>
        private void AddAnotherItem()
        {
            if (PrepareUIAndSaveChanges())
            {
                var ni = CreateNewItem();
                dbctx.Set<T>().Add(ni);
                InternalInit(ItemEditorState.Inserting, ni);
            }
        }
    }
}
