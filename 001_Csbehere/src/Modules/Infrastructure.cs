/*
 * Shared building blocks of the modules: the tree paths where modules sit, the names of a module's
 * access levels, and the lookup of the levels the logged person's roles grant. It also holds base
 * classes for editors that own a database context. DBBasedVM_WithNotifications gives an editor its
 * context, a lazily built button list starting with Save, and a save path that moves focus on,
 * validates, saves and raises OnSave. ItemVMPreBaseNew builds on it: static factories create a
 * concrete editor type by reflection with a getter. That getter loads, creates or duplicates the
 * entity inside the new editor's own context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CSBeHereEFModel;
using Lantavex.Base;
using Lantavex.Entity;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;

namespace Csbehere.Modules
{
    /// <summary>
    /// The places of the module tree: branch/leaf.
    /// </summary>
    public static class TreePositions
    {
        public static class Vyhodnoceni
        {
            public static readonly string Prehledy = "Vyhodnocení/Přehledy";
            public static readonly string Vykazy = "Vyhodnocení/Výkazy";
        }

        public static class Sprava
        {
            public static readonly string Zarizeni = "Správa/Zařízení";
        }

        public static class BazovaData
        {
            public static readonly string Cas = "Bázová data/Čas";
            public static readonly string Prostredi = "Bázová data/Prostředí";
        }
    }

    /// <summary>
    /// The names of a module's access levels; the first is level 1, which may change data.
    /// </summary>
    public sealed class AccessLevelNames : IEnumerable<string>
    {
        public static readonly AccessLevelNames Simple = new AccessLevelNames("Přístup");
        public static readonly AccessLevelNames FullAndReadOnly = new AccessLevelNames("Plný přístup", "Jen čtení");

        /// <summary>
        /// Level numbers run from 1 to Length, and Levels enumerates exactly that range, so index 0
        /// is level 1.
        /// </summary>
        private readonly string[] names;

        public AccessLevelNames(params string[] names)
        {
            this.names = names;
        }

        public int Length => names.Length;
        public string this[int i] => names[i];
        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)names).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => names.GetEnumerator();
    }

    /// <summary>
    /// The access levels of the logged person to the modules: those their roles grant. Nobody
    /// logged in has every level of every module.
    /// </summary>
    public static class ModuleAccess
    {
        /// <summary>
        /// Filled once, on the first call made while someone is logged in, and reused for every
        /// module afterwards.
        /// </summary>
        private static List<rolemodule> grants;

        /// <summary>
        /// True when at least one level of the module is granted.
        /// </summary>
        public static bool HasAccess(string moduleName) => AccessList(moduleName).Any();

        public static IEnumerable<short> AccessList(string moduleName)
        {
            // A single query collects the rolemodule rows of every role the person has, for all
            // modules at once. Levels then filters them per module.
            if (App.LoggedPersonId != null && grants == null)
                using (var ctx = new CsbehereDbContext())
                    grants = ctx.persons.Where(p => p.personid == App.LoggedPersonId).SelectMany(p => p.roles).SelectMany(r => r.rolemodules).ToList();
            // With nobody logged in, grants passes as null and every level is returned. For a
            // module with FullAndReadOnly the count is 2. A person whose roles grant only level 2
            // gets [2], and one with no matching row gets an empty list, so HasAccess is false.
            return Levels(App.LoggedPersonId == null ? null : grants, moduleName, Modules.Items[moduleName].ModuleInfo.AccessLevelNames.Length);
        }

        /// <summary>
        /// The levels 1..levelcount that grants give for the module; all of them when grants is
        /// null.
        /// </summary>
        public static List<short> Levels(IEnumerable<rolemodule> grants, string moduleName, int levelcount)
            => Enumerable.Range(1, levelcount).Select(l => (short)l)
                .Where(l => grants == null || grants.Any(g => g.modulename == moduleName && g.accesslevel == l)).ToList();
    }

    public interface INotifyContextSaved
    {
        event EventHandler OnSave;
    }

    /// <summary>
    /// An editor over its own context: Save writes it and tells the subscribers of OnSave.
    /// </summary>
    public abstract class DBBasedVM_WithNotifications : VMBase, IHasContextButtons, INotifyContextSaved, IDisposable
    {
        /// <summary>
        /// Each editor owns one context for its whole life, and Dispose releases it.
        /// </summary>
        protected CsbehereDbContext dbctx = new CsbehereDbContext();
        private List<ButtonData> contextButtons;

        public event EventHandler OnSave;

        public virtual string TabTitle => "";

        /// <summary>
        /// True while the context tracks any added, changed or deleted entity.
        /// </summary>
        public bool HasUnsavedChanges => dbctx.ChangeTracker.HasChanges();

        protected virtual bool Validate() => true;

        protected virtual bool CanSave() => true;

        /// <summary>
        /// OnSave is raised only after SaveChanges returns. An exception skips it and is shown by
        /// PrepareUIAndSaveChanges.
        /// </summary>
        protected virtual bool Save()
        {
            dbctx.SaveChanges();
            OnSave?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Saves when the data are valid; a failure is shown and gives false.
        /// </summary>
        public bool PrepareUIAndSaveChanges()
        {
            (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Before this, focus moves to the next element, so a control that updates its binding
            // on losing focus pushes its pending value before validation and saving.
            if (!Validate())
                return false;
            try
            {
                return Save();
            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost exception, so the message shows the
                // underlying cause rather than a wrapper's text.
                MessageBox.Show("Uložení se nezdařilo: " + (e.GetBaseException().Message), "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Takes the handlers the source has at this moment; later subscriptions to the source are
        /// not carried over, and a source without handlers adds nothing.
        /// </summary>
        public void CopyOnSave(DBBasedVM_WithNotifications source) => OnSave += source.OnSave;

        protected virtual void CreateContextButtons(List<ButtonData> list)
        {
            // Save, also on Ctrl+S; CanSave decides when it is enabled.
            list.Add(new ButtonData { Command = new RelayCommand(() => PrepareUIAndSaveChanges(), CanSave), Label = "Uložit", Drawing = (Drawing)Application.Current.FindResource("DG_Save"), Key = Key.S, Modifiers = ModifierKeys.Control });
        }

        public IEnumerable<ButtonData> ContextButtons
        {
            get
            {
                // The list is built on first read rather than in the constructor, so an override
                // of CreateContextButtons runs on a fully constructed subclass.
                if (contextButtons == null)
                    CreateContextButtons(contextButtons = new List<ButtonData>());
                return contextButtons;
            }
        }

        public virtual void Dispose() => dbctx.Dispose();
    }

    /// <summary>
    /// An editor of one entity that the item getter loads into the editor's context (isnew: a
    /// new one, which is added).
    /// </summary>
    public abstract class ItemVMPreBaseNew<T, F> : DBBasedVM_WithNotifications
        where T : class, IKeyEquatable<T>
        where F : IEntityFactory<T>, new()
    {
        private bool editable;

        /// <summary>
        /// The getter runs against this editor's context, so the entity is tracked there. A null
        /// item, for example a row deleted since the list was loaded, raises ItemNotFoundException.
        /// A new item is added so that Save inserts it.
        /// </summary>
        protected ItemVMPreBaseNew(Func<CsbehereDbContext, (T item, bool isnew)> itemgetter)
        {
            var (item, isnew) = itemgetter(dbctx);
            CurrentItem = item ?? throw new ItemNotFoundException();
            if (isnew)
                dbctx.Set<T>().Add(item);
        }

        public T CurrentItem { get; }
        public bool Editable { get => editable; set => SetProperty(ref editable, value); }

        /// <summary>
        /// An editor that is not editable cannot save.
        /// </summary>
        protected override bool CanSave() => Editable;

        /// <summary>
        /// vmType must have a public constructor taking the getter, because
        /// Activator.CreateInstance with arguments looks only at public constructors.
        /// </summary>
        private static ItemVMPreBaseNew<T, F> Create(Type vmType, Func<CsbehereDbContext, (T, bool)> itemgetter)
            => (ItemVMPreBaseNew<T, F>)Activator.CreateInstance(vmType, itemgetter);

        /// <summary>
        /// The entity is found again by its key in the new editor's context, not reused from the
        /// caller's.
        /// </summary>
        public static ItemVMPreBaseNew<T, F> CreateForEdit(Type vmType, T item)
            => Create(vmType, ctx => (ctx.Set<T>().SingleOrDefault(item.GetKeyComparer()), false));

        /// <summary>
        /// F builds a blank entity, which the constructor adds as new.
        /// </summary>
        public static ItemVMPreBaseNew<T, F> CreateForCreate(Type vmType)
            => Create(vmType, ctx => (new F().Create(), true));

        /// <summary>
        /// The original is loaded by key in the new context and must implement IDuplicatable, or
        /// the cast throws. Single throws when the original is gone, unlike edit, which gives
        /// ItemNotFoundException.
        /// </summary>
        public static ItemVMPreBaseNew<T, F> CreateForDuplicate(Type vmType, T item)
            => Create(vmType, ctx => (((IDuplicatable<CsbehereDbContext, T>)ctx.Set<T>().Single(item.GetKeyComparer())).Duplicate(ctx), true));
    }

    /// <summary>
    /// When the entity raises PropertyChanged, the editor raises the change of TabTitle, so a
    /// caption built from the entity, such as its name, updates as it is edited.
    /// </summary>
    public abstract class ItemVMBaseNew<T, F> : ItemVMPreBaseNew<T, F>
        where T : class, IKeyEquatable<T>
        where F : IEntityFactory<T>, new()
    {
        protected ItemVMBaseNew(Func<CsbehereDbContext, (T item, bool isnew)> itemgetter) : base(itemgetter)
        {
            if (CurrentItem is INotifyPropertyChanged npc)
                npc.PropertyChanged += (s, e) => RaisePropertyChanged(nameof(TabTitle));
        }
    }

    /// <summary>
    /// Whether the items may be deleted.
    /// </summary>
    public class CanDeleteResult
    {
        public CanDeleteResult(bool canDelete)
        {
            CanDelete = canDelete;
        }

        public bool CanDelete { get; }
    }
}

namespace CSDesktopUI
{
    /// <summary>
    /// Creates entities with their parameterless constructor, for types that need no initial
    /// values.
    /// </summary>
    public class SimpleEntityFactory<T> : IEntityFactory<T> where T : class, new()
    {
        public T Create() => new T();
    }
}
