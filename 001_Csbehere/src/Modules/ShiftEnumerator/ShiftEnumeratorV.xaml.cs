using System.Windows;
using System.Windows.Controls;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.ShiftEnumerator
{
    /// <summary>
    /// Registers the shift overview module under the name ShiftEnumerator, with the simple set of
    /// access level names.
    /// </summary>
    class ShiftEnumeratorModuleInfo : ModuleInfoAttribute
    {
        public ShiftEnumeratorModuleInfo()
            : base("ShiftEnumerator",
                  Csbehere.Modules.TreePositions.Vyhodnoceni.Prehledy,
                  Csbehere.Properties.Labels.VycetSmen,
                  Csbehere.Modules.AccessLevelNames.Simple,
                  null)
        {
        }
    }

    [ShiftEnumeratorModuleInfo]
    public partial class ShiftEnumeratorV : UserControl
    {
        public ShiftEnumeratorV()
        {
            InitializeComponent();
            // The view model is created together with the view, so each opened view gets its own
            // instance.
            DataContext = new ShiftEnumeratorVM();
        }
    }
}
