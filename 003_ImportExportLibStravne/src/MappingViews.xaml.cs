using System.Windows;
using System.Windows.Controls;

namespace ImportExportLib
{
    /// <summary>
    /// Maps the external team names to teams; OK saves the mapping.
    /// </summary>
    public partial class ExternalTeamMapV : UserControl
    {
        public ExternalTeamMapV()
        {
            InitializeComponent();
        }

        private void AddAll_Click(object sender, RoutedEventArgs e) => ((ExternalTeamMapVM)DataContext).AddAll();

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ((ExternalTeamMapVM)DataContext).Save();
            Window.GetWindow(this).DialogResult = true;
        }
    }

    /// <summary>
    /// Maps the courses to person groups; one left unmapped gets a group of its own. OK saves.
    /// </summary>
    public partial class CoursePersongroupMap : UserControl
    {
        public CoursePersongroupMap()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ((CoursePersongroupMapVM)DataContext).Save();
            Window.GetWindow(this).DialogResult = true;
        }
    }
}
