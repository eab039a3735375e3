/*
 * A printable report view. InitReport sets the title, rebuilds the grid with one text column bound
 * to each given path, attaches the items, and raises the change of TabTitle. TabTitle reads the
 * title text, so the tab caption follows it. The Print button prints the grid as drawn, under the
 * title, once the print dialog is confirmed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Lantavex.UI.Desktop;
using Csbehere.Utils;

namespace Csbehere.Modules
{
    /// <summary>
    /// The chosen columns of a table, to print. Its own DataContext, so that its tab shows TabTitle.
    /// </summary>
    public partial class GenericReportV : UserControlBase, INotifyPropertyChanged
    {
        public GenericReportV()
        {
            InitializeComponent();
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string TabTitle => title.Text;

        public void InitReport(string title, ICollectionView items, ColumnInfo[] columns)
        {
            this.title.Text = title;
            // Columns from a previous call are removed, so calling InitReport again replaces the
            // report rather than adding to it.
            grid.Columns.Clear();
            foreach (var c in columns)
                grid.Columns.Add(new DataGridTextColumn { Header = c.Header, Binding = new Binding(c.Path) });
            grid.ItemsSource = items;
            // TabTitle is computed from the text block, so the tab learns of the new title only
            // through this event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TabTitle)));
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var pd = new PrintDialog();
            if (pd.ShowDialog() == true)
                pd.PrintVisual(grid, title.Text);
        }
    }
}
