/*
 * Detail view for one work time change, paired with a view model that adds only a fixed tab title
 * to what ItemVMBase provides.
 */
using Csbehere.Modules;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.WorkTimeChangesOverview
{
    /// <summary>
    /// Interaction logic for WorkTimeChangeV.xaml
    /// </summary>
    public partial class WorkTimeChangeV : UserControlBase
    {
        public WorkTimeChangeV()
        {
            InitializeComponent();
        }
    }

    class WorkTimeChangeVM : ItemVMBase<CSBeHereEFModel.worktimechange>
    {
        public override string TabTitle => "Změna pracovní doby";
    }
}
