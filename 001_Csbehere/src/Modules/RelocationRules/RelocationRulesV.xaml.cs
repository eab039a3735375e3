/*
 * Registers the relocation rules module at Bázová data/Prostředí with full and read-only levels.
 * Its view gets a table view model listing the rules by priority, with each rule's area and
 * activity loaded.
 */
using System.Data.Entity;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using CSBeHereEFModel;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules.RelocationRules
{
    class RelocationRulesModuleInfo : ModuleInfoAttribute
    {
        public RelocationRulesModuleInfo() : base("RelocationRules", TreePositions.BazovaData.Prostredi, Properties.Labels.PredpisyPresunu, AccessLevelNames.FullAndReadOnly) { }
    }

    [RelocationRulesModuleInfo]
    public partial class RelocationRulesV : UserControl
    {
        public RelocationRulesV()
        {
            InitializeComponent();
            DataContext = new RelocationRulesVM();
        }
    }

    /// <summary>
    /// Row editing uses RelocationRuleV with RelocationRuleVM, which the base table class takes as
    /// type arguments.
    /// </summary>
    class RelocationRulesVM : TableVMBase<relocationrule, RelocationRuleV, RelocationRuleVM>
    {
        protected override string GenericTitle => Properties.Labels.PredpisyPresunu;

        protected override void FillItems()
        {
            // Include loads each rule's area and activity before the using block disposes the
            // context, so the list can still show them.
            using (var ctx = new CsbehereDbContext())
                Items = new ObservableCollection<relocationrule>(ctx.Set<relocationrule>().Include(r => r.area).Include(r => r.activity).OrderBy(r => r.priority));
        }
    }
}
