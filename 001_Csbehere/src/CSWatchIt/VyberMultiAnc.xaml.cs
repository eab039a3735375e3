/*
 * A modal dialog for choosing several items: Execute fills the list with the selectables,
 * preselects the given ones, shows itself owned by the main window, and returns the selection only
 * when OK has set DialogResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CSWatchIt.Dialogs.VyberMultiAnc
{
    /// <summary>
    /// Chooses several of the selectables.
    /// </summary>
    public partial class VyberMultiAnc : Window
    {
        public VyberMultiAnc()
        {
            InitializeComponent();
        }

        public bool Execute<T>(string caption, IEnumerable<T> selectables, DataTemplate template, IEnumerable<T> selected, out T[] r)
        {
            Title = caption;
            Owner = Application.Current.MainWindow;
            list.ItemTemplate = template;
            list.ItemsSource = selectables.ToList();
            foreach (var s in selected)
                list.SelectedItems.Add(s);
            var ok = ShowDialog() == true;
            // Closing the dialog any other way leaves DialogResult unset, so ShowDialog gives
            // false and r is null.
            r = ok ? list.SelectedItems.Cast<T>().ToArray() : null;
            return ok;
        }

        private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
