/*
 * Edits one zone. The view model passes the item getter to its base, loads every area into its
 * context, and exposes a tab title plus a checkable list of all areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csbehere.Utils;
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
			// Load fills areas.Local with all areas. Without it, AreaChecks would list only the
			// areas the context already tracks.
			dbctx.areas.Load();
		}

		public override string TabTitle => Properties.Labels.Zóna+": "+CurrentItem.name;

		/// <summary>
		/// Every area, checked when it is in the zone.
		/// </summary>
		public IEnumerable<ItemAndChecked<area>> AreaChecks => dbctx.areas.Local.OrderBy(a => a.name).Select(a => new ItemAndChecked<area> { Item = a, InnerSet = CurrentItem.areas }).ToList();

	}
}
