/*
 * Code-behind of the editor view for one controller; it only loads its markup.
 */
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.Controllers
{
    public partial class ControllerV : UserControlBase
    {
        public ControllerV()
        {
            InitializeComponent();
        }
    }
}
