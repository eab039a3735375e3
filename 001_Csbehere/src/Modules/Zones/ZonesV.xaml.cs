/*
 * Lists zones in a table. The attribute registers the module under the key Zones with its tree
 * position, label and access level. The view wires a ZonesVM to its main grid, and that view model
 * loads zones with their areas and asks before deleting them.
 */
using Lantavex.UI.Desktop;
using CSBeHereEFModel;
using CSDesktopUI;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Csbehere.Utils;
using Z.EntityFramework.Plus;

namespace Csbehere.Modules.Zones
{
	class ZonesModuleInfo : ModuleInfoAttribute
	{
		public ZonesModuleInfo() : base("Zones", TreePositions.BazovaData.Prostredi, Properties.Labels.Zony, AccessLevelNames.FullAndReadOnly) { }
	}

	[ZonesModuleInfo]
	[ItemShower(typeof(zone))]
	public partial class ZonesV : UserControl
	{
		public ZonesV()
		{
			InitializeComponent();
			DataContext = new ZonesVM(maingrid);
		}
	}

	public class ZonesVM : TableVMBaseNew<zone, SimpleEntityFactory<zone>, ZoneV, ZoneVM, CanDeleteResult>
	{
		public ZonesVM(DataGrid maingrid) : base(maingrid) { }
		protected override void FillItems()
		{
			using (var dbctx = new CsbehereDbContext())
			{
				// IncludeOptimized loads each zone's areas along with the zones. Building the
				// ObservableCollection runs the query before the using block disposes the context.
				Items = new ObservableCollection<zone>(
					dbctx.zones
					.IncludeOptimized(z => z.areas)
					.OrderBy(z => z.name)
				);
			}
		}

		protected override string GenericTitle => Properties.Labels.Zony;

		/// <summary>
		/// The Yes/No answer becomes a CanDeleteResult that is true only for Yes. The selected
		/// names, joined by ", ", fill the resource format string.
		/// </summary>
		protected override CanDeleteResult DeleteWarning() => new CanDeleteResult(MessageBox.Show(string.Format(Properties.Labels.VazneOdstranitZonuy, String.Join(", ", SelectedItemsTyped.Select(i => i.name))), Properties.Labels.OdstraneniZony, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes);


	}
}
