/*
 * Scheduled-job edit dialog: OK closes it with a true result only when the ScheduledJobEditVM data
 * context lists no errors.
 */
using System.Linq;
using System.Windows;

namespace Csbehere.Modules.ScheduledJobs
{
    public partial class ScheduledJobDialog : Window
    {
        public ScheduledJobDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (!((ScheduledJobEditVM)DataContext).Errors.Any())
                DialogResult = true;
        }
    }
}
