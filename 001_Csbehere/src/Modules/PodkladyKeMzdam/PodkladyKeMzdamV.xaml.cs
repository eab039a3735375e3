/*
 * Registers the module at Vyhodnocení/Výkazy with a single access level. Its view loads the report
 * definition from embedded resource bytes into the viewer's local report, then sets a new view
 * model.
 */
using System.IO;
using System.Windows.Controls;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.PodkladyKeMzdam
{
    class PodkladyKeMzdamModuleInfo : ModuleInfoAttribute
    {
        public PodkladyKeMzdamModuleInfo() : base("PodkladyKeMzdam", TreePositions.Vyhodnoceni.Vykazy, Properties.Labels.PodkladyKeMzdam, AccessLevelNames.Simple) { }
    }

    [PodkladyKeMzdamModuleInfo]
    public partial class PodkladyKeMzdamV : UserControl
    {
        public PodkladyKeMzdamV()
        {
            InitializeComponent();
            viewer.LocalReport.LoadReportDefinition(new MemoryStream(Properties.Resources.PodkladyKeMzdam));
            DataContext = new PodkladyKeMzdamVM();
        }
    }
}
