/*
 * Registers the month overview module and builds its grid columns. Each time the view model
 * reports a new Persons list, the columns after the first are dropped. One template column is then
 * added per person, its cells showing that person's day from the row's dictionary. A left click in
 * a day cell asks that day to insert a presence at the time matching the click's horizontal
 * position.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.MonthOverview
{
    class MonthOverviewModuleInfo : ModuleInfoAttribute
    {
        public MonthOverviewModuleInfo() : base("MonthOverview", TreePositions.Vyhodnoceni.Prehledy, Properties.Labels.MesicniPrehled, AccessLevelNames.Simple) { }
    }

    /// <summary>
    /// A row a day, a column a person; a click into a day inserts a presence at that time of it.
    /// </summary>
    [MonthOverviewModuleInfo]
    public partial class MonthOverviewV : UserControl
    {
        public MonthOverviewV()
        {
            InitializeComponent();
            var vm = new MonthOverviewVM();
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MonthOverviewVM.Persons))
                    BuildColumns(vm);
            };
            DataContext = vm;
        }

        private void BuildColumns(MonthOverviewVM vm)
        {
            // The first column is kept; only the person columns are rebuilt.
            while (grid.Columns.Count > 1)
                grid.Columns.RemoveAt(1);
            foreach (var p in vm.Persons)
            {
                var cell = new FrameworkElementFactory(typeof(ContentPresenter));
                // The path indexes the row's dictionary by person id, so the column of person 42
                // binds to dayPresences[42].
                cell.SetBinding(ContentPresenter.ContentProperty, new Binding($"dayPresences[{p.personid}]"));
                cell.SetValue(ContentPresenter.ContentTemplateProperty, Resources["day"]);
                grid.Columns.Add(new DataGridTemplateColumn { Header = p.lastnamefirstname, CellTemplate = new DataTemplate { VisualTree = cell } });
            }
        }

        private void Day_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click's X divided by the cell width gives the fraction of the day: 150 px in a
            // 600 px cell passes 0.25.
            var day = (FrameworkElement)sender;
            ((PersonDayVM)day.DataContext).ShowInsertDialog(e.GetPosition(day).X / day.ActualWidth);
        }
    }
}
