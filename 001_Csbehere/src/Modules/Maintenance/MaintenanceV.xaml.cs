/*
 * Registers the maintenance module at Správa/Zařízení with a single access level and gives its
 * view a new view model.
 */
using System.Windows.Controls;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.Maintenance
{
    class MaintenanceModuleInfo : ModuleInfoAttribute
    {
        public MaintenanceModuleInfo() : base("Maintenance", TreePositions.Sprava.Zarizeni, Properties.Labels.Udrzba, AccessLevelNames.Simple) { }
    }

    [MaintenanceModuleInfo]
    public partial class MaintenanceV : UserControl
    {
        public MaintenanceV()
        {
            InitializeComponent();
            DataContext = new MaintenanceVM();
        }
    }
}
