using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Lantavex.UI.Desktop;
using Csbehere.Utils;

namespace Csbehere.Modules
{
    /// <summary>
    /// The chosen columns of a table, to print.
    /// </summary>
    public partial class GenericReportV : UserControlBase
    {
        public GenericReportV()
        {
            InitializeComponent();
        }

        public string TabTitle => title.Text;

        public void InitReport(string title, ICollectionView items, ColumnInfo[] columns)
        {
            this.title.Text = title;
            grid.Columns.Clear();
            foreach (var c in columns)
                grid.Columns.Add(new DataGridTextColumn { Header = c.Header, Binding = new Binding(c.Path) });
            grid.ItemsSource = items;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var pd = new PrintDialog();
            if (pd.ShowDialog() == true)
                pd.PrintVisual(grid, title.Text);
        }
    }
}
