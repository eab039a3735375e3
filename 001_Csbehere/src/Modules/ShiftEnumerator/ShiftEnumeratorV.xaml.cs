/*
 * Shows computed shift times for one selected person, week schedule or advanced schedule over the
 * DisplayFrom–DisplayTo range. The view creates the view model, which opens one CsbehereDbContext
 * in its constructor, loads the three pick lists from it and reuses it for every query until
 * Dispose. Each refresh method calls a compute function on the context, keeps the rows for the
 * selected entity, joins each row to its weekschedule and stores a new PersonShift list. A flag
 * per list records whether any row has differing minimum and maximum times, and its Compact
 * property is the negation. Changing a selection or ReferenceDate refreshes the matching list;
 * changing DisplayFrom or DisplayTo refreshes nothing until DisplayResultsCommand, the F5 context
 * button, reruns all three.
 */
using System.Windows;
using System.Windows.Controls;
using Lantavex.UI.Desktop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Lantavex.UI.Generic;
using CSBeHereEFModel;
using CSDesktopUI;
using Csbehere.Utils;
using Z.EntityFramework.Plus;
using Lantavex.Base;

namespace Csbehere.Modules.ShiftEnumerator
{
    /// <summary>
    /// Passes fixed values to ModuleInfoAttribute, so the attribute scan in Modules registers
    /// ShiftEnumeratorV under the name ShiftEnumerator.
    /// </summary>
    class ShiftEnumeratorModuleInfo : ModuleInfoAttribute
    {
        public ShiftEnumeratorModuleInfo()
            : base("ShiftEnumerator",
                  Csbehere.Modules.TreePositions.Vyhodnoceni.Prehledy,
                  Csbehere.Properties.Labels.VycetSmen,
                  Csbehere.Modules.AccessLevelNames.Simple,
                  null)
        {
        }
    }

    [ShiftEnumeratorModuleInfo]
    public partial class ShiftEnumeratorV : UserControl
    {
        public ShiftEnumeratorV()
        {
            InitializeComponent();
            DataContext = new ShiftEnumeratorVM();
        }
    }

	public sealed class ShiftEnumeratorVM : VMBase, IHasContextButtons, IDisposable
	{
		/// <summary>
		/// Shared by the constructor and all three refresh queries, and released only in Dispose.
		/// </summary>
		readonly CsbehereDbContext _dbctx;

		List<PersonShift> _personResults = new List<PersonShift>();
		List<PersonShift> _scheduleResults = new List<PersonShift>();
		List<PersonShift> _advancedScheduleResults = new List<PersonShift>();

		DateTime _displayFrom = DateTime.Today;
		DateTime _displayTo = DateTime.Today;
		DateTime _refDate = DateTime.Today;

		public ShiftEnumeratorVM()
		{
			_dbctx = new CsbehereDbContext();
			People = new ObservableCollection<person>(_dbctx.persons.ToList());
			WeekSchedules = new ObservableCollection<weekschedule>(_dbctx.weekschedules.ToList());
			AdvancedSchedules = new ObservableCollection<advancedschedule>(_dbctx.advancedschedules.ToList());
		}


		RelayCommand<object> _displayResultsCommand = null;
		public RelayCommand<object> DisplayResultsCommand
		{
			get { return _displayResultsCommand ?? (_displayResultsCommand = new RelayCommand<object>(obj => refreshFilter())); }
		}

		public string TabTitle => "Výčet směn";

		ObservableCollection<person> _people;
		ObservableCollection<weekschedule> _weekschedules;
		ObservableCollection<advancedschedule> _advancedSchedules;

		public ObservableCollection<person> People
		{
			get
			{
				return _people;
			}
			set
			{
				SetProperty(ref _people, value);
			}
		}

		public ObservableCollection<weekschedule> WeekSchedules
		{
			get
			{
				return _weekschedules;
			}
			set
			{
				SetProperty(ref _weekschedules, value);
			}
		}

		public ObservableCollection<advancedschedule> AdvancedSchedules
		{
			get
			{
				return _advancedSchedules;
			}
			set
			{
				SetProperty(ref _advancedSchedules, value);
			}
		}

		/// <summary>
		/// One result row: the minimum and maximum start and end times returned by a compute
		/// function, plus the joined week schedule.
		/// </summary>
		public class PersonShift
		{
			public DateTime? MinFrom { get; set; }
			public DateTime? MaxFrom { get; set; }
			public DateTime? MinTo { get; set; }
			public DateTime? MaxTo { get; set; }
			public weekschedule WeekSchedule { get; set; }
		}

		public List<PersonShift> PersonResults { get { return _personResults; } set { SetProperty(ref _personResults, value); } }
		public List<PersonShift> ScheduleResults { get { return _scheduleResults; } set { SetProperty(ref _scheduleResults, value); } }
		public List<PersonShift> AdvancedScheduleResults { get { return _advancedScheduleResults; } set { SetProperty(ref _advancedScheduleResults, value); } }


		weekschedule _selectedWeekschedule;

		public weekschedule SelectedWeekSchedule
		{
			get
			{
				return _selectedWeekschedule;
			}

			set
			{
				// Refreshes even when the value is unchanged, unlike SelectedAdvancedSchedule,
				// which refreshes only when SetProperty reports a change.
				SetProperty(ref _selectedWeekschedule, value);
				refreshScheduleResults();
			}
		}

		advancedschedule _selectedAdvancedSchedule;

		public advancedschedule SelectedAdvancedSchedule
		{
			get
			{
				return _selectedAdvancedSchedule;
			}

			set
			{
				if (SetProperty(ref _selectedAdvancedSchedule, value))
					refreshAdvancedScheduleResults();
			}
		}

		person _selectedPerson;

		public person SelectedPerson
		{
			get
			{
				return _selectedPerson;
			}

			set
			{
				SetProperty(ref _selectedPerson, value);
				refreshPersonResults();
			}
		}

		public DateTime DisplayFrom
		{
			get
			{
				return _displayFrom;
			}

			set
			{
				SetProperty(ref _displayFrom, value);
			}
		}

		public DateTime DisplayTo
		{
			get
			{
				return _displayTo;
			}

			set
			{
				SetProperty(ref _displayTo, value);
			}
		}

		public DateTime ReferenceDate
		{
			get
			{
				return _refDate;
			}

			set
			{
				// Only the advanced query takes the reference date, so only that list is
				// recomputed.
				if (SetProperty(ref _refDate, value))
					refreshAdvancedScheduleResults();
			}
		}

		void refreshPersonResults()
		{
			// With no person selected, PersonResults and FullTime keep their previous values.
			if (SelectedPerson != null)
			{
				// The view is notified by assigning a new list through the setter; the list is
				// never changed in place.
				PersonResults = _dbctx.computepersonshifts(_displayFrom, _displayTo).Where(cps => cps.personid == SelectedPerson.personid)
				.Join(_dbctx.weekschedules, cps => cps.weekscheduleid, w => w.weekscheduleid, (cps, w) => new PersonShift { MaxFrom = cps.maxdatetimefrom, MaxTo = cps.maxdatetimeto, MinFrom = cps.mindatetimefrom, MinTo = cps.mindatetimeto, WeekSchedule = w })
				.ToList();
				// True when any row has a spread. For example, MinFrom 06:00, MaxFrom 06:00, MinTo
				// 14:00 and MaxTo 15:00 set it because the end times differ.
				FullTime = PersonResults.Any(
					p => p.MaxFrom != p.MinFrom || p.MaxTo != p.MinTo);
			}
		}

		void refreshAdvancedScheduleResults()
		{
			if (SelectedAdvancedSchedule != null)
			{
				AdvancedScheduleResults = _dbctx.computeadvancedshifts(_displayFrom, _displayTo, _refDate).Where(cps => cps.advancedscheduleid == SelectedAdvancedSchedule.advancedscheduleid)
				.Join(_dbctx.weekschedules, cps => cps.weekscheduleid, w => w.weekscheduleid, (cps, w) => new PersonShift { MaxFrom = cps.maxdatetimefrom, MaxTo = cps.maxdatetimeto, MinFrom = cps.mindatetimefrom, MinTo = cps.mindatetimeto, WeekSchedule = w })
				.ToList();
			}
			// Unlike FullTime, this is recomputed even with no selection, from whatever list is
			// current.
			FullTimeAdvancedSchedule = AdvancedScheduleResults.Any(
				p => p.MaxFrom != p.MinFrom || p.MaxTo != p.MinTo);
		}

		void refreshScheduleResults()
		{
			if (SelectedWeekSchedule != null)
			{
				ScheduleResults = _dbctx.computeshiftinstances(_displayFrom, _displayTo).Where(cps => cps.weekscheduleid == SelectedWeekSchedule.weekscheduleid)
				.Join(_dbctx.weekschedules, cps => cps.weekscheduleid, w => w.weekscheduleid, (cps, w) => new PersonShift { MaxFrom = cps.maxdatetimefrom, MaxTo = cps.maxdatetimeto, MinFrom = cps.mindatetimefrom, MinTo = cps.mindatetimeto, WeekSchedule = w })
				.ToList();
			}
			FullTimeSchedule = ScheduleResults.Any(
				p => p.MaxFrom != p.MinFrom || p.MaxTo != p.MinTo);
		}

		/// <summary>
		/// The only path that requeries after DisplayFrom or DisplayTo change, since their setters
		/// do not refresh.
		/// </summary>
		void refreshFilter()
		{
			refreshPersonResults();
			refreshScheduleResults();
			refreshAdvancedScheduleResults();
		}

		bool _fullTime = false;
		/// <summary>
		/// CompactTime has no storage of its own, so this setter raises its change notice
		/// explicitly.
		/// </summary>
		public bool FullTime { get { return _fullTime; } set { SetProperty(ref _fullTime, value); RaisePropertyChanged("CompactTime"); } }
		public bool CompactTime { get { return !_fullTime; } }

		bool _fullTimeSchedule = false;
		public bool FullTimeSchedule { get { return _fullTimeSchedule; } set { SetProperty(ref _fullTimeSchedule, value); RaisePropertyChanged("CompactTimeSchedule"); } }
		public bool CompactTimeSchedule { get { return !_fullTimeSchedule; } }

		bool _fullTimeAdvancedSchedule = false;
		public bool FullTimeAdvancedSchedule { get { return _fullTimeAdvancedSchedule; } set { SetProperty(ref _fullTimeAdvancedSchedule, value); RaisePropertyChanged("CompactTimeAdvancedSchedule"); } }
		public bool CompactTimeAdvancedSchedule { get { return !_fullTimeAdvancedSchedule; } }


		IEnumerable<ButtonData> _contextButtons = null;
		public IEnumerable<ButtonData> ContextButtons
		{
			get
			{
				// Built on first read and cached; FindResource throws if DG_Refresh is not among
				// the application's resources.
				return _contextButtons ?? (_contextButtons = new[] {
					new ButtonData {
						Command = DisplayResultsCommand,
						Label = "Aktualizovat",
						Drawing = (System.Windows.Media.Drawing)System.Windows.Application.Current.FindResource("DG_Refresh"),
						Key = System.Windows.Input.Key.F5,
					},
				});
			}
		}

		public void Dispose()
		{
			// Releases the context created in the constructor, which every refresh method uses.
			_dbctx.Dispose();
		}
	}
}
