/*
 * View model for editing one controller record on top of ItemVMBase<controller>, which supplies
 * CurrentItem and dbctx. Simple settings read and write CurrentItem directly. The history lists
 * (door states, logs, resets) are queried again from dbctx on every get. Each list is filtered by
 * a day range that starts as the last month, and each range setter raises change notification on
 * its list so the view re-reads it. Data is rebuilt from the serial number whenever the current
 * item is set, and Validate and Save both go through it, so an item must be set before either
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using Csbehere.Utils;
using CSBeHereEFModel;
using System.Data.Entity;

namespace Csbehere.Modules.Controllers {
	public class ControllerVM : ItemVMBase<controller> {
		/// <summary>
		/// Built on the first read of RoleControllers and then kept for the rest of this instance's
		/// life.
		/// </summary>
		private ItemsAndChecked<rolecontroller> _rolecontrollers;
		/// <summary>
		/// Null means not yet derived from CurrentItem; the first getter read fills it.
		/// </summary>
		private bool? _DoOperDoorUsingSchedule = null;
		private DateTime? _displayResetsFrom;
		private DateTime? _displayResetsTo;
		private DateTime? _displayFrom;
		private DateTime? _displayTo;
		private DateTime? _displayLogsFrom;
		private DateTime? _displayLogsTo;
		public ItemsAndChecked<rolecontroller> RoleControllers {
			get {
				if (_rolecontrollers == null) {
					// Roles are materialized with ToList before Select, so the lambda runs in
					// memory rather than being translated to SQL; the result has one entry per
					// role, ordered by name.
					_rolecontrollers = new ItemsAndChecked<rolecontroller>(dbctx.roles.OrderBy(r => r.name).ToList().Select(r => { 
						var iac = new ItemAndChecked<rolecontroller>();
						// An existing link for the role is reused. Otherwise a new link with
						// canOpenDoor true is built, and it is not added to the controller's
						// collection here. That collection is passed separately as InnerSet.
						iac.Item = CurrentItem.rolecontrollers.FirstOrDefault(rc => rc.roleid == r.roleid) ?? new rolecontroller() {
							controller = CurrentItem, role = r, canOpenDoor = true
						};
						iac.InnerSet = CurrentItem.rolecontrollers;
						return iac;
					}).ToList());
				}
				return _rolecontrollers;
			}
		}

		/// <summary>
		/// True whenever an address is stored. Setting true writes "@" even over an existing
		/// address, and setting false clears the field to null.
		/// </summary>
		public bool SendSDMissing {
			get {
				return !string.IsNullOrEmpty(CurrentItem.reportmissingsdemail);
			}
			set {
				if (value) {
					CurrentItem.reportmissingsdemail = "@";
				} else {
					CurrentItem.reportmissingsdemail = null;
				}
			}
		}
		public bool DoOperDoorUsingSchedule {
			get {
				// Derived once, from whether a week schedule is assigned. After that the field
				// alone answers.
				if (!_DoOperDoorUsingSchedule.HasValue) {
					_DoOperDoorUsingSchedule = CurrentItem.weekschedule != null;
				}
				return _DoOperDoorUsingSchedule.Value;
			}
			set {
				// When the getter has never run, the field is null, so any value counts as a
				// change. Switching off clears the schedule, while switching on leaves it
				// untouched.
				if (value != _DoOperDoorUsingSchedule) {
					_DoOperDoorUsingSchedule = value;
					if (!value) {
						CurrentItem.weekschedule = null;
					}
				}
			}
		}
		public List<weekschedule> WeekSchedules {
			get {
				// Runs a new database query and builds a new list on every read.
				return dbctx.weekschedules.OrderBy(ws => ws.name).ToList();
			}
		}

		public DateTime? DisplayResetsFrom {
			get {
				return _displayResetsFrom;
			}
			set {
				// The dependent list is only re-raised when SetProperty reports the value actually
				// changed. The same pattern holds for all six range setters.
				if (SetProperty(ref _displayResetsFrom, value, nameof(DisplayResetsFrom))) {
					RaisePropertyChanged(nameof(DeviceResets));
				}
			}
		}
		public DateTime? DisplayResetsTo {
			get {
				return _displayResetsTo;
			}
			set {
				if (SetProperty(ref _displayResetsTo, value, nameof(DisplayResetsTo))) {
					RaisePropertyChanged(nameof(DeviceResets));
				}
			}
		}
		public DateTime? DisplayFrom {
			get {
				return _displayFrom;
			}
			set {
				if (SetProperty(ref _displayFrom, value, nameof(DisplayFrom))) {
					RaisePropertyChanged(nameof(DoorStates));
				}
			}
		}
		public DateTime? DisplayTo {
			get {
				return _displayTo;
			}
			set {
				if (SetProperty(ref _displayTo, value, nameof(DisplayTo))) {
					RaisePropertyChanged(nameof(DoorStates));
				}
			}
		}
		public DateTime? DisplayLogsFrom {
			get {
				return _displayLogsFrom;
			}
			set {
				if (SetProperty(ref _displayLogsFrom, value, nameof(DisplayLogsFrom))) {
					RaisePropertyChanged(nameof(ControllerLogs));
				}
			}
		}
		public DateTime? DisplayLogsTo {
			get {
				return _displayLogsTo;
			}
			set {
				if (SetProperty(ref _displayLogsTo, value, nameof(DisplayLogsTo))) {
					RaisePropertyChanged(nameof(ControllerLogs));
				}
			}
		}

		public authentdevice AuthentDevice2 {
			get {
				// Picks the device whose keybinarydata1 ends in byte 2. SingleOrDefault returns
				// null for no match and throws for two or more, and Last throws on an empty array.
				return CurrentItem.authentdevices.SingleOrDefault(ad => ad.keybinarydata1.Last() == 2);
			}
		}
		public authentdevice AuthentDevice3 {
			get {
				return CurrentItem.authentdevices.SingleOrDefault(ad => ad.keybinarydata1.Last() == 3);
			}
		}
		/// <summary>
		/// One unlocked interval. A null ClosedAt means the door is still open, so UnlockedFor
		/// keeps growing up to now.
		/// </summary>
		public class DoorOpenInfo {
			public DateTime OpenAt { get; set; }
			public TimeSpan UnlockedFor { get { return (ClosedAt ?? DateTime.Now) - OpenAt; } }
			public DateTime? ClosedAt { get; set; }
			/// <summary>
			/// Uses the largest nonzero unit, rounded to the next smaller unit. For example, 29.67
			/// h rounds to 30 h and shows as "1d 6h", and 150.67 min rounds to 151 and shows as "2h
			/// 31m". Under a minute, seconds are truncated, not rounded.
			/// </summary>
			public string FriendlyDuration {
				get {
					var ts = UnlockedFor;
					if (ts.Days > 0) {
						ts = TimeSpan.FromHours(Math.Round(UnlockedFor.TotalHours));
						return string.Format("{0:d}d {1:d}h", ts.Days, ts.Hours);
					}
					if (ts.Hours > 0) {
						ts = TimeSpan.FromMinutes(Math.Round(UnlockedFor.TotalMinutes));
						return string.Format("{0:d}h {1:d}m", (int)ts.TotalHours, ts.Minutes);
					}
					if (ts.Minutes > 0) {
						ts = TimeSpan.FromSeconds(Math.Round(UnlockedFor.TotalSeconds));
						return string.Format("{0:d}m {1:d}s", (int)ts.TotalMinutes, ts.Seconds);
					}
					return string.Format("{0:d}s", UnlockedFor.Seconds);
				}
			}
		}
		
		public ObservableCollection<DoorOpenInfo> DoorStates {
			get {
				// Records arrive oldest first, and the fold below depends on that order.
				IQueryable<controllerdoorstate> iq = dbctx.controllerdoorstates.Where(ds => ds.controllerid == CurrentItem.controllerid).OrderBy(cl => cl.hwwritetime);
				// Filters compare calendar days only, so the whole DisplayTo day is included.
				// TruncateTime strips the time inside the SQL query.
				if (DisplayFrom.HasValue) {
					var fromDate = DisplayFrom.Value.Date;
					iq = iq.Where(ds => DbFunctions.TruncateTime(ds.hwwritetime) >= fromDate);
				}
				if (DisplayTo.HasValue) {
					var toDate = DisplayTo.Value.Date;
					iq = iq.Where(ds => DbFunctions.TruncateTime(ds.hwwritetime) <= toDate);
				}
				// An Open record starts a new entry at the top, so the list shows the newest first.
				// A Closed record sets ClosedAt on the last entry added, but only if it is still
				// unset; a Closed seen before any Open is dropped. Other states are ignored.
				return iq.ToList().Aggregate(new ObservableCollection<DoorOpenInfo>(), (list, item) => {
					if (item.doorstate == DoorState.Open) {
						list.Insert(0, new DoorOpenInfo() {
							OpenAt = item.hwwritetime
						});
					} else if (item.doorstate == DoorState.Closed) {
						var last = list.FirstOrDefault();
						if (last != null) {
							if (!last.ClosedAt.HasValue) {
								last.ClosedAt = item.hwwritetime;
							}
						}
					}
					return list;
				});
			}
		}
		public ObservableCollection<controllerlog> ControllerLogs {
			get {
				IQueryable<controllerlog> iq = dbctx.controllerlogs.Where(cl => cl.controllerid == CurrentItem.controllerid);
				if (DisplayLogsFrom.HasValue) {
					var fromDate = DisplayLogsFrom.Value.Date;
					iq = iq.Where(cl => DbFunctions.TruncateTime(cl.occuredat) >= fromDate);
				}
				if (DisplayLogsTo.HasValue) {
					var toDate = DisplayLogsTo.Value.Date;
					iq = iq.Where(cl => DbFunctions.TruncateTime(cl.occuredat) <= toDate);
				}
				// The query runs when the collection copies it, and the rows come out newest
				// first.
				return new ObservableCollection<controllerlog>(iq.OrderByDescending(cl => cl.occuredat));
			}
		}
		public override string TabTitle {
			get {
				return "Řídicí jednotka: " + CurrentItem.name;
			}
		}
		/// <summary>
		/// All three ranges start at one month before today and end today. They are assigned to the
		/// fields, so no change notifications fire during construction.
		/// </summary>
		public ControllerVM() {
			var today = DateTime.Today;
			_displayResetsFrom = today.AddMonths(-1);
			_displayResetsTo = today;
			_displayFrom = today.AddMonths(-1);
			_displayTo = today;
			_displayLogsFrom = today.AddMonths(-1);
			_displayLogsTo = today;
		}
		public IEnumerable<controllerwakeup> DeviceResets {
			get {
				IQueryable<controllerwakeup> iq = dbctx.controllerwakeups.Where(cw => cw.controllerid == CurrentItem.controllerid);
				if (DisplayResetsFrom.HasValue) {
					var fromDate = DisplayResetsFrom.Value.Date;
					iq = iq.Where(cw => DbFunctions.TruncateTime(cw.dt) >= fromDate);
				}
				if (DisplayResetsTo.HasValue) {
					var toDate = DisplayResetsTo.Value.Date;
					iq = iq.Where(cw => DbFunctions.TruncateTime(cw.dt) <= toDate);
				}
				return iq.OrderByDescending(cw => cw.dt).ToList();
			}
		}
		public PubDataVM Data { get; private set; }
		/// <summary>
		/// Data is keyed by the new item's serial number. Until this runs Data is null, which
		/// Validate and Save would dereference.
		/// </summary>
		protected override void DoSetCurrentItem(controller value) {
			base.DoSetCurrentItem(value);
			Data = new PubDataVM(CurrentItem.serialnr);
		}
		/// <summary>
		/// New controllers start with reportnotresponding switched off.
		/// </summary>
		protected override controller CreateNewItem() {
			var it = base.CreateNewItem();
			it.reportnotresponding = false;
			return it;
		}
		protected override bool Validate() {
			if (!base.Validate()) {
				return false;
			}
			// Data is checked only after base validation has passed.
			if (!Data.Validate()) {
				return false;
			}
			return true;
		}
		protected override bool Save() {
			try {
				// Data is written only when it reports changes. Any exception shows its message
				// and returns false, so base.Save is skipped.
				if (Data.IsModified) {
					Data.BurnData();
				}
			} catch (Exception ex) {
				MessageBox.Show(ex.Message, "Nepodařilo se uložit data.");
				return false;
			}
			return base.Save();
		}
		/// <summary>
		/// These values live only in fields. Each setter raises notification on every assignment,
		/// even when the value is equal.
		/// </summary>
		ushort? _chipReader1, _chipReader2, _chipReader3;
		public ushort? ChipReader1timeout {
			get {
				return _chipReader1;
			}
			set {
				_chipReader1 = value;
				RaisePropertyChanged(nameof(ChipReader1timeout));
			}
		}
		public ushort? ChipReader2timeout {
			get {
				return _chipReader2;
			}
			set {
				_chipReader2 = value;
				RaisePropertyChanged(nameof(ChipReader2timeout));
			}
		}
		public ushort? ChipReader3timeout {
			get {
				return _chipReader3; 
			}
			set {
				_chipReader3 = value;
				RaisePropertyChanged(nameof(ChipReader3timeout));
			}
		}
	}
}
