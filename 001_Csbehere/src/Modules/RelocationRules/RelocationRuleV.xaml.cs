/*
 * Code-behind of the editor view for one relocation rule; it only loads its markup.
 */
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.RelocationRules
{
    public partial class RelocationRuleV : UserControlBase
    {
        public RelocationRuleV()
        {
            InitializeComponent();
        }
    }
}
