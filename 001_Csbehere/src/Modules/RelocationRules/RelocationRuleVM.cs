/*
 * Edits a single relocation rule and lets the user run it against the database. The constructor
 * loads teams, activities with passpresence set, and areas, each sorted by name. It wraps the
 * activities and areas in proxy lists so the target activity and area can be chosen in the view.
 * The "Aplikovat" button runs the rule only when the context has no unsaved changes.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Lantavex.UI.Generic;
using CSBeHereEFModel;
using Lantavex.UI.Desktop;
using System.Windows;
using System.Windows.Media;

namespace Csbehere.Modules.RelocationRules
{
    class RelocationRuleVM : ItemVMBase<relocationrule>
    {
        public RelocationRuleVM()
        {
            AllTeams = dbctx.teams.OrderBy(t => t.name).ToList();
            // Only activities with passpresence are offered, so a rule's target activity has to be
            // one of these or TargetActivityProxy cannot resolve it.
            SelectableActivities = dbctx.activities.Where(a => a.passpresence).OrderBy(a => a.name).ToList();
            AllAreas = dbctx.areas.OrderBy(a => a.name).ToList();
            // A proxy built without an item is put in front of the wrapped items, so each proxy
            // list has one more entry than its source list.
            SelectableActivityProxies = new[] { new ProxyForActivity() }.Concat(SelectableActivities.Select(a => new ProxyForActivity(a))).ToList();
            AllAreaProxies = new[] { new ProxyForArea() }.Concat(AllAreas.Select(a => new ProxyForArea(a))).ToList();
        }

        public override string TabTitle => "Předpis: " + CurrentItem.name;

        protected override relocationrule CreateNewItem()
        {
            var rule = base.CreateNewItem();
            // New rules start at priority 1, match any source activity, area and team, and set
            // both the target activity and the target area.
            rule.priority = 1;
            rule.sourceactivitymode = RelocationSourceMode.any;
            rule.sourceareamode = RelocationSourceMode.any;
            rule.teammode = RelocationSourceMode.any;
            rule.targetactivitymode = RelocationChangeMode.set;
            rule.targetareamode = RelocationChangeMode.set;
            return rule;
        }

        public IEnumerable<team> AllTeams { get; }
        public IEnumerable<activity> SelectableActivities { get; }
        public IEnumerable<area> AllAreas { get; }
        public IEnumerable<ProxyForActivity> SelectableActivityProxies { get; }
        public IEnumerable<ProxyForArea> AllAreaProxies { get; }

        protected override void CreateContextButtons(List<ButtonData> list)
        {
            base.CreateContextButtons(list);

            // The command stays disabled while the context has pending changes, because the
            // database procedures would not see unsaved edits.
            list.Add(new ButtonData
            {
                Command = new RelayCommand(() => RunRule(), () => !dbctx.ChangeTracker.HasChanges()), // pokud je něco změněüné ale neuložené, laskavě to uložte.
                Label = "Aplikovat",
                Drawing = (DrawingGroup)App.Current.FindResource("_118_user_checkDrawingGroup")
            });
        }

        private void RunRule()
        {
            // This repeats the button's CanExecute check in case RunRule is reached some other
            // way.
            if (dbctx.ChangeTracker.HasChanges())
                throw new System.InvalidOperationException("zmeny nejsou ulozeny?!");

            // The rows from relocationruleresult are only counted, to give the user an estimate
            // before anything is moved.
            var pocet = dbctx.relocationruleresult(null, null, CurrentItem.relocationruleid).Count();
            if (MessageBox.Show($"Předpis přesune cca. {pocet} lidí, provést?", "Předpis", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // applyrelocationrules returns the count of moved people that is shown afterwards,
                // which can differ from the estimate.
                var num = dbctx.applyrelocationrules(null, null, CurrentItem.relocationruleid);
                MessageBox.Show($"{num} osob přesunuto.");
            }
        }

        /// <summary>
        /// Single throws unless exactly one proxy's Item matches the current value, so the proxy
        /// lists must hold every possible target.
        /// </summary>
        public ProxyForActivity TargetActivityProxy { get => SelectableActivityProxies.Single(sap => sap.Item == CurrentItem.activity); set { CurrentItem.activity = value.Item; RaisePropertyChanged(nameof(TargetActivityProxy)); } }
        public ProxyForArea TargetAreaProxy { get => AllAreaProxies.Single(sap => sap.Item == CurrentItem.area); set { CurrentItem.area = value.Item; RaisePropertyChanged(nameof(TargetAreaProxy)); } }
    }
}
