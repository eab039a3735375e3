// Stand-in for Xceed.Wpf.AvalonDock, which is not served here: LayoutDocument (a title and its
// content) and DockingManager, a plain tab control over a collection of them, one tab per document
// with a close button.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutDocument : INotifyPropertyChanged
    {
        private string title;
        private object content;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title { get => title; set => Set(ref title, value); }
        public object Content { get => content; set => Set(ref content, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

namespace Xceed.Wpf.AvalonDock.Controls
{
    /// <summary>The tab of one document; the container LayoutItemContainerStyleSelector sees.</summary>
    public class LayoutDocumentItem : TabItem
    {
    }
}

namespace Xceed.Wpf.AvalonDock
{
    public class DocumentClosingEventArgs : CancelEventArgs
    {
        public DocumentClosingEventArgs(LayoutDocument document) => Document = document;
        public LayoutDocument Document { get; }
    }

    public class DockingManager : TabControl
    {
        public DockingManager()
        {
            // The tabs come straight from this flat collection, with no layout tree of panes as in
            // AvalonDock, so documents cannot be docked, floated or split.
            ItemsSource = Documents;
        }

        public ObservableCollection<LayoutDocument> Documents { get; } = new ObservableCollection<LayoutDocument>();

        public LayoutDocument ActiveDocument
        {
            get => SelectedItem as LayoutDocument;
            set => SelectedItem = value;
        }

        public StyleSelector LayoutItemContainerStyleSelector
        {
            get => ItemContainerStyleSelector;
            set => ItemContainerStyleSelector = value;
        }

        public event EventHandler ActiveDocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>Raises DocumentClosing and removes the document unless a handler cancels.</summary>
        public bool Close(LayoutDocument document)
        {
            var args = new DocumentClosingEventArgs(document);
            DocumentClosing?.Invoke(this, args);
            return !args.Cancel && Documents.Remove(document);
        }

        protected override DependencyObject GetContainerForItemOverride() => new LayoutDocumentItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is LayoutDocumentItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var tab = (LayoutDocumentItem)element;
            var close = new Button { Content = "×", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0) };
            close.Click += (s, e) => Close((LayoutDocument)item);
            var title = new TextBlock();
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayoutDocument.Title)) { Source = item });
            tab.Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { title, close } };
            tab.SetBinding(ContentControl.ContentProperty, new Binding(nameof(LayoutDocument.Content)) { Source = item });
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
