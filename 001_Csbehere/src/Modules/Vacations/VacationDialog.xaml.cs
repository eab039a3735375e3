/*
 * Vacation dialog window that takes the main window as owner when constructed.
 */
using System.Windows;

namespace Csbehere.Modules.Vacations
{
    public partial class VacationDialog : Window
    {
        public VacationDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
    }
}
