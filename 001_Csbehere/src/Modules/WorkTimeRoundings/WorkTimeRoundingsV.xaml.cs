/*
 * Provides the work time roundings module. The attribute hands the module key, tree position,
 * label and access level to its base. The view creates a WorkTimeRoundingsVM over its main grid,
 * and that view model loads roundings and confirms deletion for its table base class.
 */
using System;
using Lantavex.UI.Desktop;
using CSBeHereEFModel;
using CSDesktopUI;
using Csbehere.Utils;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Csbehere.Modules.WorkTimeRoundings
{
	class WorkTimeRoundingsModuleInfo : ModuleInfoAttribute
	{
		public WorkTimeRoundingsModuleInfo() : base("WorkTimeRoundings", TreePositions.BazovaData.Cas, Properties.Labels.ZaokrouhlovaniSmen, AccessLevelNames.FullAndReadOnly) { }
	}


	[WorkTimeRoundingsModuleInfo]
	public partial class WorkTimeRoundingsV : UserControl
	{
		public WorkTimeRoundingsV()
		{
			InitializeComponent();
			DataContext = new WorkTimeRoundingsVM(maingrid);
		}
	}

	public class WorkTimeRoundingsVM : TableVMBase<worktimerounding, WorkTimeRoundingV, WorkTimeRoundingVM>
	{
		protected override string GenericTitle { get; } = "Zaokrouhlování směn";
		public WorkTimeRoundingsVM(DataGrid maingrid) : base(maingrid) { }

		/// <summary>
		/// Returns true only when the user clicks Yes. The message lists the selected rounding
		/// names joined by commas, so two selected items named A and B read "A, B".
		/// </summary>
		protected override bool DeleteWarning() => MessageBox.Show("Vážně si přejete odstranit zaokrouhlení směny " + String.Join(", ", SelectedItemsTyped.Select(i => i.name)) + "?", "Odstranění zaokrouhlení směny", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;

		protected override void FillItems()
		{
			using (var dbctx = new CsbehereDbContext())
			{
				// The ObservableCollection constructor copies the query results at once, so the
				// rows are read while the context is still open, before the using block disposes
				// it.
				Items = new ObservableCollection<worktimerounding>(
					dbctx.worktimeroundings
					.OrderBy(wtr => wtr.name)
				);
			}
		}
	}
}
