/*
 * Shared desktop types for module views: the attribute describing a module, the data of a toolbar
 * button with its shortcut, interfaces that documents and item editors implement, and a helper
 * that reads a module's caption from the attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lantavex.UI.Desktop
{
    /// <summary>
    /// Marks a module view: its name (the key of access rights), its place in the module tree
    /// ("branch/leaf"), its caption and the names of its access levels (level 1 first).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleInfoAttribute : Attribute
    {
        private FrameworkElement smallIcon;

        public ModuleInfoAttribute(string moduleName, string treePosition, string caption, Csbehere.Modules.AccessLevelNames accessLevelNames, Dictionary<string, string> moduleSubItems = null)
        {
            ModuleName = moduleName;
            // The main window builds its module tree from this value: the first '/' segment is the
            // branch and the last segment is the leaf. For example, "Reports/Monthly" gives branch
            // "Reports" and leaf "Monthly", and a position without '/' is both.
            TreePosition = treePosition;
            Caption = caption;
            AccessLevelNames = accessLevelNames;
            // Without sub items an empty dictionary is stored, so ModuleSubItems is never null.
            ModuleSubItems = moduleSubItems ?? new Dictionary<string, string>();
        }

        public string ModuleName { get; }
        public string TreePosition { get; }
        public string Caption { get; }
        public Csbehere.Modules.AccessLevelNames AccessLevelNames { get; }
        public Dictionary<string, string> ModuleSubItems { get; }

        public FrameworkElement SmallIcon
        {
            get => smallIcon;
            set
            {
                smallIcon = value;
                // The event is raised on every set, even when the same icon is set again.
                SmallIconChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> SmallIconChanged;
    }

    public class UserControlBase : UserControl
    {
    }

    public interface IDocumentInfo
    {
        FrameworkElement Document { get; }
    }

    public class ButtonData
    {
        /// <summary>
        /// The main window puts this command both on the toolbar and on the key binding.
        /// </summary>
        public ICommand Command { get; set; }
        public string Label { get; set; }
        public Drawing Drawing { get; set; }
        public ImageSource Image { get; set; }
        public Key Key { get; set; }
        public ModifierKeys Modifiers { get; set; }
        /// <summary>
        /// When KeyGesture is set, it takes precedence over Key and Modifiers, both in KeyText and
        /// in the main window's key bindings.
        /// </summary>
        public KeyGesture KeyGesture { get; set; }
        /// <summary>
        /// The button shows that it was used.
        /// </summary>
        public bool HasFeedBack { get; set; }
        /// <summary>
        /// The key and modifiers as text, e.g. "Ctrl+N"; empty without a key.
        /// </summary>
        public string KeyText => KeyGesture?.GetDisplayStringForCulture(null)
            ?? (Key == Key.None ? "" : new KeyGesture(Key, Modifiers).GetDisplayStringForCulture(null));
    }

    public interface IHasContextButtons
    {
        IEnumerable<ButtonData> ContextButtons { get; }
    }

    public interface IItemVM<T> where T : class
    {
        bool Contains(T item);
        void InitEdit(T item, bool editable);
        void InitInsert();
        void InitClone(T item);
        event EventHandler OnSave;
    }

    public interface ICanSelect<T> where T : class
    {
        void SelectItem(T item);
    }

    public interface IModuleWithAccessControl
    {
        /// <summary>
        /// DocumentManager.OpenModule sets this to the logged person's levels for the module before
        /// the view is added as a document.
        /// </summary>
        IEnumerable<short> AccessLevels { get; set; }
    }

    public enum ItemEditorState
    {
        Uninitialized,
        Viewing,
        Editing,
        Inserting
    }

    public static class ModuleCaptionHelper
    {
        /// <summary>
        /// Inherited attributes count. A view class without the attribute shows its own type name
        /// as the caption.
        /// </summary>
        public static string GetModuleCaption(Type viewType)
            => viewType.GetCustomAttributes(typeof(ModuleInfoAttribute), true).Cast<ModuleInfoAttribute>().SingleOrDefault()?.Caption ?? viewType.Name;
    }

    /// <summary>
    /// The table view shows the items of this entity type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ItemShowerAttribute : Attribute
    {
        public ItemShowerAttribute(Type entityType)
        {
            EntityType = entityType;
        }

        public Type EntityType { get; }
    }
}
