using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Lantavex.Base;

namespace Csbehere.Utils
{
    public static class AppBusyManager
    {
        /// <summary>
        /// The wait cursor until the dispatcher is idle again.
        /// </summary>
        public static void SetBusyState()
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
                return;
            Mouse.OverrideCursor = Cursors.Wait;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => Mouse.OverrideCursor = null), DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// A column of a grid that may be printed: its header and the path of its value.
    /// </summary>
    public class ColumnInfo
    {
        public ColumnInfo(DataGridColumn column)
        {
            Header = column.Header?.ToString();
            Path = (column as DataGridBoundColumn)?.Binding is Binding b ? b.Path.Path : column.SortMemberPath;
        }

        public string Header { get; }
        public string Path { get; }
    }

    /// <summary>
    /// An item and whether it is in InnerSet: checking adds it there, unchecking removes it.
    /// </summary>
    public class ItemAndChecked<T> : VMBase
    {
        public T Item { get; set; }
        public ICollection<T> InnerSet { get; set; }

        public bool Checked
        {
            get => InnerSet.Contains(Item);
            set
            {
                if (value == Checked)
                    return;
                if (value)
                    InnerSet.Add(Item);
                else
                    InnerSet.Remove(Item);
                RaisePropertyChanged();
            }
        }
    }

    public class ItemsAndChecked<T> : ObservableCollection<ItemAndChecked<T>>
    {
        public ItemsAndChecked(IEnumerable<ItemAndChecked<T>> items) : base(items)
        {
        }
    }

    public static class FileNameUtils
    {
        public static string ReplaceInvalidFileNameChars(string fileName, string replacement)
            => string.Join(replacement, fileName.Split(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray()));
    }

    /// <summary>
    /// Joins a table view's grid to its view model: the selected items, the print grid, the
    /// double click on a row and the item the view model selects (SelectedItemSetter).
    /// </summary>
    public static class MainGrid
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(MainGrid), new PropertyMetadata(false, Attached));

        public static bool GetAttach(DependencyObject d) => (bool)d.GetValue(AttachProperty);
        public static void SetAttach(DependencyObject d, bool value) => d.SetValue(AttachProperty, value);

        private static void Attached(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (DataGrid)d;
            void bind()
            {
                var vm = grid.DataContext;
                vm?.GetType().GetProperty("SelectedItems")?.SetValue(vm, grid.SelectedItems);
                vm?.GetType().GetProperty("DataGridToPrint")?.SetValue(vm, grid);
                if (vm is INotifyPropertyChanged npc)
                    npc.PropertyChanged += (s, a) =>
                    {
                        if (a.PropertyName == "SelectedItemSetter" && s.GetType().GetProperty("SelectedItemSetter").GetValue(s) is object item)
                        {
                            grid.SelectedItem = item;
                            grid.ScrollIntoView(item);
                        }
                    };
            }
            grid.DataContextChanged += (s, a) => bind();
            bind();
            grid.MouseDoubleClick += (s, a) =>
            {
                var row = ItemsControl.ContainerFromElement(grid, (DependencyObject)a.OriginalSource) as DataGridRow;
                var command = grid.DataContext?.GetType().GetProperty("DataGridRowDoubleClickCommand")?.GetValue(grid.DataContext) as ICommand;
                if (row != null && command != null && command.CanExecute(row.Item))
                    command.Execute(row.Item);
            };
        }
    }
}

namespace Csbehere.Utils.Converters
{
    /// <summary>
    /// Minutes as hours:minutes, e.g. 90 as 1:30 and -90 as -1:30.
    /// </summary>
    public class MinutesHMConverter : IValueConverter
    {
        public static string ToString(int minutes) => $"{(minutes < 0 ? "-" : "")}{Math.Abs(minutes) / 60}:{Math.Abs(minutes) % 60:00}";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is int m ? ToString(m) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// A time span as hours:minutes:seconds, hours counted on over a day.
    /// </summary>
    public class TimeSpanHMSConverter : IValueConverter
    {
        public static string ToString(TimeSpan ts) => $"{(ts < TimeSpan.Zero ? "-" : "")}{(int)Math.Abs(ts.TotalHours)}:{Math.Abs(ts.Minutes):00}:{Math.Abs(ts.Seconds):00}";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is TimeSpan ts ? ToString(ts) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace Csbehere.CommonControls
{
    /// <summary>
    /// A collection that can change many items with one notice: between SuppressNotifications and
    /// its disposal nothing is raised, then one Reset.
    /// </summary>
    public class SuppressableObservableCollection<T> : ObservableCollection<T>
    {
        private bool suppressed;

        public SuppressableObservableCollection()
        {
        }

        public SuppressableObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        public IDisposable SuppressNotifications()
        {
            suppressed = true;
            return new Resumer(this);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!suppressed)
                base.OnCollectionChanged(e);
        }

        private class Resumer : IDisposable
        {
            private readonly SuppressableObservableCollection<T> owner;

            public Resumer(SuppressableObservableCollection<T> owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                owner.suppressed = false;
                owner.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}

namespace Csbehere.Messages
{
    /// <summary>
    /// The favourite buttons of the logged person changed.
    /// </summary>
    public class RefreshCurrentPersonFavourites
    {
    }
}

namespace Csbehere.Utils
{
    /// <summary>
    /// A button that closes its dialog with DialogResult = true.
    /// </summary>
    public static class DialogCloser
    {
        public static readonly DependencyProperty ConfirmsProperty = DependencyProperty.RegisterAttached("Confirms", typeof(bool), typeof(DialogCloser), new PropertyMetadata(false, (d, e) =>
            ((System.Windows.Controls.Primitives.ButtonBase)d).Click += (s, a) => Window.GetWindow((DependencyObject)s).DialogResult = true));

        public static bool GetConfirms(DependencyObject d) => (bool)d.GetValue(ConfirmsProperty);
        public static void SetConfirms(DependencyObject d, bool value) => d.SetValue(ConfirmsProperty, value);
    }
}

namespace Csbehere.Utils
{
    /// <summary>
    /// The items an items control shows: those the predicate accepts.
    /// </summary>
    public static class ItemsFilter
    {
        public static readonly DependencyProperty PredicateProperty = DependencyProperty.RegisterAttached("Predicate", typeof(Predicate<object>), typeof(ItemsFilter),
            new PropertyMetadata(null, (d, e) => ((ItemsControl)d).Items.Filter = (Predicate<object>)e.NewValue));

        public static Predicate<object> GetPredicate(DependencyObject d) => (Predicate<object>)d.GetValue(PredicateProperty);
        public static void SetPredicate(DependencyObject d, Predicate<object> value) => d.SetValue(PredicateProperty, value);
    }
}

namespace Csbehere.Utils.Converters
{
    /// <summary>
    /// The value of a dictionary (first value) under a key (second value) as text; 0 when it has none.
    /// </summary>
    public class DictionaryValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => (values[0] is IDictionary d && values[1] != null && d.Contains(values[1]) ? d[values[1]] : 0).ToString();

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace Csbehere.Utils.Converters
{
    /// <summary>
    /// A chosen day as the first day of its month.
    /// </summary>
    public class MonthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is DateTime d ? new DateTime(d.Year, d.Month, 1) : Binding.DoNothing;
    }
}
