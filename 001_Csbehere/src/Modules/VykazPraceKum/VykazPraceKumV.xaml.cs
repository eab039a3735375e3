/*
 * Registers the VykazPraceKum module in the reports tree and builds its view: the embedded report
 * definition is loaded into the viewer's local report, then VykazPraceKumVM is bound.
 */
using System.IO;
using System.Windows.Controls;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.VykazPraceKum
{
    class VykazPraceKumModuleInfo : ModuleInfoAttribute
    {
        public VykazPraceKumModuleInfo() : base("VykazPraceKum", TreePositions.Vyhodnoceni.Vykazy, Properties.Labels.VykazPraceKumulativni, AccessLevelNames.Simple) { }
    }

    [VykazPraceKumModuleInfo]
    public partial class VykazPraceKumV : UserControl
    {
        public VykazPraceKumV()
        {
            InitializeComponent();
            viewer.LocalReport.LoadReportDefinition(new MemoryStream(Properties.Resources.VykazPraceKum));
            DataContext = new VykazPraceKumVM();
        }
    }
}
