/*
 * The application's main window. Its constructor makes it the Instance and the DocumentManager
 * host, builds the module tree from the modules the logged person may open, and wires the document
 * events. The toolbar and key bindings follow the active document's view model, and documents with
 * unsaved changes ask before closing. Closing the window only hides it; Exit shuts the application
 * down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Csbehere.Dialogs;
using Csbehere.Modules;
using Lantavex.UI.Desktop;
using Xceed.Wpf.AvalonDock.Layout;

namespace Csbehere.Main
{
    /// <summary>
    /// The module tree, the documents and the context buttons of the active one. Closing hides
    /// the window to the tray.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            // Instance and the host are set first, since DocumentManager and RefreshContextButtons
            // rely on them from here on.
            Instance = this;
            DocumentManager.Host = documents;
            documents.ActiveDocumentChanged += (s, e) => RefreshContextButtons();
            documents.DocumentClosing += (s, e) => e.Cancel = !CanClose(e.Document);
            documents.Documents.CollectionChanged += (s, e) =>
            {
                // Removed documents have their view model disposed. OldItems is null for a Reset,
                // so nothing is disposed then.
                foreach (LayoutDocument d in e.OldItems ?? new LayoutDocument[0])
                    ((d.Content as FrameworkElement)?.DataContext as IDisposable)?.Dispose();
            };
            // Branches come from the first '/' segment of TreePosition and leaves from the last,
            // each sorted by name, with captions sorted inside a leaf. Each module item's Tag
            // holds the view type to open on double-click.
            foreach (var branch in Modules.Modules.Items.Values.Where(v => Modules.Modules.ModuleAccessible(v.view))
                .GroupBy(v => v.ModuleInfo.TreePosition.Split('/')[0]).OrderBy(g => g.Key))
            {
                var item = new TreeViewItem { Header = branch.Key, IsExpanded = true };
                foreach (var leaf in branch.GroupBy(v => v.ModuleInfo.TreePosition.Split('/').Last()).OrderBy(g => g.Key))
                {
                    var leafitem = new TreeViewItem { Header = leaf.Key, IsExpanded = true };
                    foreach (var v in leaf.OrderBy(v => v.Caption))
                        leafitem.Items.Add(new TreeViewItem { Header = v.Caption, Tag = v.view });
                    item.Items.Add(leafitem);
                }
                modules.Items.Add(item);
            }
        }

        public IEnumerable<IDocumentInfo> Documents => documents.Documents.Select(d => new DocumentInfo(d));

        public void OpenModule(Type view)
        {
            DocumentManager.OpenModule(view);
            // Show and Activate bring the window back when it was hidden to the tray.
            Show();
            Activate();
        }

        private void Modules_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((modules.SelectedItem as TreeViewItem)?.Tag is Type view)
                OpenModule(view);
        }

        /// <summary>
        /// The toolbar and the shortcuts of the active document's context buttons.
        /// </summary>
        public static void RefreshContextButtons()
        {
            var w = Instance;
            // A document without context buttons, or no active document, gives an empty toolbar.
            var buttons = ((w.documents.ActiveDocument?.Content as FrameworkElement)?.DataContext as IHasContextButtons)?.ContextButtons?.ToList() ?? new List<ButtonData>();
            w.toolbar.ItemsSource = buttons;
            // All input bindings are cleared first, so the previous document's shortcuts stop
            // firing.
            w.InputBindings.Clear();
            foreach (var b in buttons.Where(b => b.Key != Key.None || b.KeyGesture != null))
                w.InputBindings.Add(new KeyBinding(b.Command, b.KeyGesture ?? new KeyGesture(b.Key, b.Modifiers)));
        }

        /// <summary>
        /// A document with unsaved changes closes only when the user agrees to lose them.
        /// </summary>
        private static bool CanClose(LayoutDocument d)
            => !((d.Content as FrameworkElement)?.DataContext is DBBasedVM_WithNotifications vm && vm.HasUnsavedChanges)
                || MessageBox.Show($"Dokument {d.Title} obsahuje neuložené změny. Zavřít jej bez uložení?", "Neuložené změny", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

        /// <summary>
        /// True when no document has unsaved changes the user wants to keep.
        /// </summary>
        public bool TryResolveUnsavedDocuments() => Documents.All(d => CanClose(((DocumentInfo)d).LayoutDocument));

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling and hiding keeps the application and its documents alive, because the
            // application shuts down only explicitly.
            e.Cancel = true;
            Hide();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // The check asks about one document at a time and stops at the first one the user
            // keeps. Only when none is kept are the service connections closed before shutdown.
            if (!TryResolveUnsavedDocuments())
                return;
            CSBeHereSrvAccess.CSBehereSrvConnection.Instance.DisconnectAll();
            Application.Current.Shutdown();
        }

        private void About_Click(object sender, RoutedEventArgs e) => new AboutV { Owner = this }.ShowDialog();
    }
}
