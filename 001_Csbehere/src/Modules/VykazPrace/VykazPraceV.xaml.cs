/*
 * Registers the VykazPrace module in the reports tree and builds its view: the embedded report
 * definition is loaded into the viewer's local report, then VykazPraceVM is bound.
 */
using System.IO;
using System.Windows.Controls;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.VykazPrace
{
    class VykazPraceModuleInfo : ModuleInfoAttribute
    {
        public VykazPraceModuleInfo() : base("VykazPrace", TreePositions.Vyhodnoceni.Vykazy, Properties.Labels.VykazPrace, AccessLevelNames.Simple) { }
    }

    [VykazPraceModuleInfo]
    public partial class VykazPraceV : UserControl
    {
        public VykazPraceV()
        {
            InitializeComponent();
            viewer.LocalReport.LoadReportDefinition(new MemoryStream(Properties.Resources.VykazPrace));
            DataContext = new VykazPraceVM();
        }
    }
}
