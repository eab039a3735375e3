using System;
using System.Data.Entity;
using System.Windows;
using CSBeHereEFModel;
using Lantavex.UI.Desktop;
using CSDesktopUI;
using System.Windows.Controls.Primitives;

namespace Csbehere.Modules.Zones
{
	public partial class ZoneV : UserControlBase
	{
		public ZoneV()
		{
			InitializeComponent();
		}
	}

	public class ZoneVM : ItemVMBaseNew<zone, SimpleEntityFactory<zone>>
	{

		public ZoneVM(Func<CsbehereDbContext, (zone item, bool isnew)> itemgetter) : base(itemgetter)
		{
			// Loads all areas into this item's context, so they are tracked and available locally
			// while the zone is edited.
			dbctx.areas.Load();
		}

		public override string TabTitle => Properties.Labels.Zóna+": "+CurrentItem.name;

	}
}
