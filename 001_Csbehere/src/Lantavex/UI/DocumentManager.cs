/*
 * Opens, finds and closes the documents in the main window's docking host. Each document's content
 * is a view whose DataContext is its view model, and documents are matched by view type and view
 * model. A document that is found is activated rather than opened twice. Tab titles follow the
 * view model's TabTitle property through PropertyChanged. Host must be set, as the main window's
 * constructor does, before any call.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;

namespace Lantavex.UI.Desktop
{
    /// <summary>
    /// The documents of the main window: a view with its view model as DataContext. _EDC: the
    /// caller gives the view model; _DDC: the view makes its own.
    /// </summary>
    public static class DocumentManager
    {
        /// <summary>
        /// The main window's document host.
        /// </summary>
        public static DockingManager Host { get; set; }

        private static object VmOf(LayoutDocument d) => (d.Content as FrameworkElement)?.DataContext;

        /// <summary>
        /// Activating the document here means every lookup that finds one also brings it to the
        /// front.
        /// </summary>
        private static LayoutDocument Find(Func<LayoutDocument, bool> predicate)
        {
            var d = Host.Documents.FirstOrDefault(predicate);
            if (d != null)
                Host.ActiveDocument = d;
            return d;
        }

        private static void Add(FrameworkElement view, object vm)
        {
            var d = new LayoutDocument { Content = view };
            Follow(d, vm);
            Host.Documents.Add(d);
            Host.ActiveDocument = d;
        }

        /// <summary>
        /// The handler checks that the sender is still the document's view model, because a
        /// replaced view model keeps its subscription; its later changes are then ignored.
        /// </summary>
        private static void Follow(LayoutDocument d, object vm)
        {
            d.Title = TitleOf(vm);
            if (vm is INotifyPropertyChanged npc)
                npc.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "TabTitle" && VmOf(d) == s)
                        d.Title = TitleOf(s);
                };
        }

        /// <summary>
        /// TabTitle is read by reflection, so any view model with a string TabTitle property works;
        /// a missing or non-string property gives null.
        /// </summary>
        private static string TitleOf(object vm) => vm?.GetType().GetProperty("TabTitle")?.GetValue(vm) as string;

        public static void FindOrCreateDocument_EDC<TView, TVM>(Func<TVM, bool> finder, Action<TVM> foundInitializer, Func<TVM> notFoundCreator)
            where TView : FrameworkElement, new() where TVM : class
        {
            // The finder only sees view models of type TVM whose view is a TView. foundInitializer
            // may be null.
            var d = Find(doc => doc.Content is TView && VmOf(doc) is TVM vm && finder(vm));
            if (d != null)
                foundInitializer?.Invoke((TVM)VmOf(d));
            else
                CreateDocument_EDC<TView, TVM>(notFoundCreator);
        }

        public static TView FindOrCreateDocument_EDC<TView, TVM>(Func<TVM> creator) where TView : FrameworkElement, new() where TVM : class
        {
            var d = Find(doc => doc.Content is TView && VmOf(doc) is TVM);
            if (d == null)
                return CreateDocument_EDC<TView, TVM>(creator);
            // An open document of this type takes the new view model in place of the old one,
            // which is disposed. The toolbar is then refreshed, because context buttons come from
            // the view model.
            ReplaceDocumentContent(VmOf(d), creator());
            Csbehere.Main.MainWindow.RefreshContextButtons();
            return (TView)d.Content;
        }

        public static TView CreateDocument_EDC<TView, TVM>(Func<TVM> creator) where TView : FrameworkElement, new() where TVM : class
        {
            var vm = creator();
            var view = new TView { DataContext = vm };
            Add(view, vm);
            return view;
        }

        /// <summary>
        /// Whatever DataContext the new view has after construction is followed for its title.
        /// </summary>
        public static TView FindOrCreateDocument_DDC<TView>() where TView : FrameworkElement, new()
        {
            var d = Find(doc => doc.Content is TView);
            if (d != null)
                return (TView)d.Content;
            var view = new TView();
            Add(view, view.DataContext);
            return view;
        }

        /// <summary>
        /// Opens the module view, or shows it when it is open; its view model gets the logged
        /// person's access levels of the module.
        /// </summary>
        public static FrameworkElement OpenModule(Type viewType)
        {
            // The view type must match exactly, so a subclass view counts as a different module.
            var d = Find(doc => doc.Content?.GetType() == viewType);
            if (d != null)
                return (FrameworkElement)d.Content;
            var view = (FrameworkElement)Activator.CreateInstance(viewType);
            if (view.DataContext is IModuleWithAccessControl mac)
                mac.AccessLevels = Csbehere.Modules.Modules.AccessLevelsFor(viewType);
            Add(view, view.DataContext);
            // Without a TabTitle the tab shows the module caption; ActiveDocument is the document
            // that Add has just activated.
            if (TitleOf(view.DataContext) == null)
                Host.ActiveDocument.Title = ModuleCaptionHelper.GetModuleCaption(viewType);
            return view;
        }

        public static string GetTitleOfDocumentWithVM(object vm) => Host.Documents.FirstOrDefault(d => VmOf(d) == vm)?.Title;

        public static void CloseDocumentsByVM<TVM>(Func<TVM, bool> predicate) where TVM : class
        {
            // ToList runs first because Close removes items from the Documents being enumerated.
            foreach (var d in Host.Documents.Where(d => VmOf(d) is TVM vm && predicate(vm)).ToList())
                Close(d);
        }

        /// <summary>
        /// The main window's collection handler disposes the view model of the removed document.
        /// </summary>
        public static void Close(LayoutDocument d) => Host.Documents.Remove(d);

        public static void ReplaceDocumentContent(object oldVm, object newVm)
        {
            var d = Host.Documents.Single(doc => VmOf(doc) == oldVm);
            ((FrameworkElement)d.Content).DataContext = newVm;
            // The new view model is followed; the old handler stays attached but ignores the old
            // view model, since the check in Follow no longer matches it.
            Follow(d, newVm);
            (oldVm as IDisposable)?.Dispose();
        }
    }
}
