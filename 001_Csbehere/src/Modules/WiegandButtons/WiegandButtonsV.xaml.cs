/*
 * Registers the Wiegand button definitions screen as a module through its attribute, which gives
 * its tree position, label and access level, and the view creates its own view model.
 */
using Csbehere.Modules;
using Lantavex.UI.Desktop;
using Csbehere.Properties;
using System.Windows;
using System.Windows.Controls;

namespace Csbehere.Modules.WiegandButtons
{
    /// <summary>
    /// Interaction logic for WiegandButtonsV.xaml
    /// </summary>
    [WiegandButtonsModuleInfo]
    public partial class WiegandButtonsV : UserControl
    {
        public WiegandButtonsV()
        {
            InitializeComponent();
            DataContext = new WiegandButtonsVM();
        }
    }

    class WiegandButtonsModuleInfo:ModuleInfoAttribute
    {
        public WiegandButtonsModuleInfo() : base("WiegandButtons", TreePositions.BazovaData.Prostredi, Labels.DefiniceTlacitekWiegand, AccessLevelNames.Simple) { }
    }
}
