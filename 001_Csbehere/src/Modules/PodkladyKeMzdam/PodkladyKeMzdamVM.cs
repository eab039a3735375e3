/*
 * View model for a monthly payroll-basis report. It holds a month start date and a set of checked
 * people, taken from the logged-in person's saved setting or else from all persons. The Zobrazit
 * command computes each checked person's presence for that month with PresenceComputer, fills meal
 * tickets and sums time per activity. It then joins shift counts and builds one report row per
 * person, whose text depends on that person's reporting type. Before rendering into the supplied
 * ReportViewer it warns about unauthorized presence. The save command writes the checked people
 * back to the setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using MilaLio.Utils;
using Csbehere.CommonControls;
using Csbehere.Modules.UnauthorizedPresence;
using CSBeHereEFModel;
using CSBeHereEFPlus;
using CSBeHereReports;
using MilaLio;
using Csbehere.Properties;
using Csbehere.Utils;
using Microsoft.Reporting.WinForms;
using Z.EntityFramework.Plus;

namespace Csbehere.Modules.PodkladyKeMzdam
{
	public sealed class PodkladyKeMzdamVM : INotifyPropertyChanged, IHasContextButtons
	{
		public string TabTitle => Labels.PodkladyKeMzdam;
		private DateTime _displaydate;

		public DateTime DisplayDate
		{
			get => _displaydate;
			set
			{
				// Any value that is not midnight on the first of a month throws, for example the
				// 15th or the 1st at noon, so the report range is always one whole calendar month.
				if (new DateTime(value.Year, value.Month, 1) != value)
					throw new InvalidOperationException("First day of month expected");
				if (_displaydate != value)
				{
					_displaydate = value;
					RaisePropertyChanged();
				}
			}
		}


		public PodkladyKeMzdamVM()
		{
			DisplayDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			using (var db = new CsbehereDbContext())
			{
				// The saved list is used only when it can be read immediately; otherwise every
				// person in the database starts out checked.
				if (CSBeHereFutures.PersonSettingsPersonList(db, App.LoggedPersonId, "PodkladyKeMzdamPeople").TryImmediate(out var persons))
					CheckedPeople = new SuppressableObservableCollection<person>(persons);
				else
					CheckedPeople = new SuppressableObservableCollection<person>(db.persons);

			}

			SaveCheckboxesCommand = new RelayCommand<object>(o =>
			{
				using (var db = new CsbehereDbContext())
				{
					// The command is enabled only when LoggedPersonId has a value, which the Value
					// read here relies on.
					var setter = new PersonSettingsSetter(db, App.LoggedPersonId.Value, "PodkladyKeMzdamPeople");
					setter.SetPersons(CheckedPeople.Select(cp => cp.personid).Cast<int?>().ToArray());
					db.SaveChanges();
				}
			},o=> App.LoggedPersonId.HasValue);
		}

		private ICommand _zobrazit;
		public ICommand Zobrazit =>
			_zobrazit ?? (_zobrazit = new RelayCommand<Microsoft.Reporting.WinForms.ReportViewer>(rv => { ZobrazReport(rv); }));

		public ICommand SaveCheckboxesCommand { get; }
		public SuppressableObservableCollection<person> CheckedPeople { get; private set; }

		private void ZobrazReport(Microsoft.Reporting.WinForms.ReportViewer rv)
		{
			var startdate = DisplayDate;
			// The end is the first of the next month, so the range runs from the 1st up to the
			// next month's 1st.
			var enddate = DisplayDate.AddMonths(1);
			using var db = new CsbehereDbContext();
			// Future defers this query so it can be batched with later queries on the same
			// context; it is materialized where allActivities is built.
			var aFuture = db.activities.Future();
			var computer = new PresenceComputer(db, startdate, enddate, CheckedPeople.Select(p => p.personid).ToArray());

			var enrichedpresence = computer.computeenrichedcombinedpresence().ToList();
			// The projection below sums p.mealtickets.Value, so the tickets must be filled first.
			foreach(var co in enrichedpresence)
				mealticketcomputations.fillmealtickes(co.presence, co.mealticketsafterhours);
			// People with Unknown reporting type are dropped. For each activity, the lengths of
			// its presences, measured against DisplayDate, are summed in ticks.
			var all = enrichedpresence.Where(s => s.reportingtype != ReportingType.Unknown).Select(s => new
			{
				s,
				activitysums = s.presence.GroupBy(p => p.activity).Select(ga =>
					new activityandtime { activity = ga.Key, presences = ga.ToList(), ts = TimeSpan.FromTicks(ga.Sum(i2 => i2.getlength(DisplayDate).Ticks)) })
			}).Select(a => new { a.s.persondutyid, a.s.person, a.s.reportingtype, a.s.dayhours, a.s.hourlywage, a.s.fixedwage, activitysums = a.activitysums.ToList(), unauthorized = a.s.GetUnauthorized(), mealtickets = a.s.presence.Sum(p => p.mealtickets.Value) }).ToList();

			var allActivities = aFuture.Where(a => a.presencemode.IsAlways()).ToList();
			foreach (var row in all)
			{
				// Activities whose presence mode is always and that the person never used are
				// appended with zero time, so they still appear in that person's text.
				row.activitysums.AddRange(allActivities.Where(a => !row.activitysums.Any(acts => acts.activity == a)).Select(ra => new activityandtime { activity = ra, presences = new List<onepresence>(), ts=TimeSpan.Zero }));
			}

			// For example, three 8-hour shifts on one persondutyid give shiftcnt 3 and shifthours
			// 24.
			var shifts = computer.personshifts.SelectMany(p => p).GroupBy(ps=>ps.persondutyid).ToDictionary(g=>g.Key,g=>new {shiftcnt = g.Count(), shifthours = (double)g.Sum(s => s.hours) });

			// Rows without a duty id or without shifts get zero counts. Days, WageByHours and
			// FixedWage each need their matching rate. When that rate is null, or the type is some
			// other value, the hours description with shift hours is used.
			var wpm = all.Select(s => new
			{
				s,
				sh = s.persondutyid.HasValue && shifts.ContainsKey(s.persondutyid.Value) ? shifts[s.persondutyid.Value] : new { shiftcnt = 0, shifthours = 0d }
			}).OrderBy(a => a.s.reportingtype).ThenBy(a => a.s.person.lastname).ThenBy(a => a.s.person.firstname).Select(a =>
				new reportitem()
				{
					personname = a.s.person.lastname + " " + a.s.person.firstname,
					activityname = a.s.reportingtype == ReportingType.Days && a.s.dayhours.HasValue
						? activityandtime.GetDescriptionFor_Days(a.s.activitysums, (double)a.s.dayhours.Value, a.sh.shiftcnt, a.s.mealtickets)
						: a.s.reportingtype == ReportingType.WageByHours && a.s.hourlywage.HasValue
							? activityandtime.GetDescriptionFor_WageByHours(a.s.activitysums, (double)a.s.hourlywage.Value, a.s.mealtickets)
							: a.s.reportingtype == ReportingType.FixedWage && a.s.fixedwage.HasValue
								? activityandtime.GetDescriptionFor_FixedWage((double)a.s.fixedwage.Value, a.s.mealtickets)
								: activityandtime.GetDescriptionFor_Hours(a.s.activitysums, a.sh.shifthours, a.s.mealtickets)
				}).ToList();


			var unauthorized = all.Where(p => p.unauthorized.Any()).ToList();
			if (unauthorized.Any())
			{
				// Yes opens the unauthorized-presence document for those people and still renders
				// the report. No only renders. Cancel leaves the viewer untouched.
				switch (
					MessageBox.Show(
						string.Format(Labels.DataUzivatelu_0_ObsahuNeautorizovane_Zobrazit,
							string.Join(", ", unauthorized.Select(p => p.person.firstnamelastname))),
						Labels.Pozor, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation))
				{
					case MessageBoxResult.Yes:
						DocumentManager.FindOrCreateDocument_EDC<UnauthorizedPresenceV, UnauthorizedPresenceVM>(() =>
							new UnauthorizedPresenceVM(startdate, enddate, unauthorized.Select(p => p.person.personid)));
						break;
					case MessageBoxResult.No:
						break;
					case MessageBoxResult.Cancel:
						return;
				}
			}

			// The data source and parameter names must match those defined in the report.
			rv.LocalReport.DataSources.Clear();
			rv.LocalReport.DataSources.Add(new ReportDataSource("DataSet1", wpm));
			rv.LocalReport.SetParameters(new ReportParameter[]
				{
					new ReportParameter("Obdobi", string.Format(Labels.Obdobi_0, DisplayDate)),
					new ReportParameter("PodkladyKeMzdam", Labels.PodkladyKeMzdam)
				});
			rv.RefreshReport();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void RaisePropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// A new list is built on each read, holding only the save button.
		/// </summary>
		public IEnumerable<ButtonData> ContextButtons
		{
			get
			{
				var lb = new List<ButtonData>();
				lb.AddRange(new[] {
					new ButtonData { Command=SaveCheckboxesCommand, Label=Labels.UlozitFiltr, Drawing= (Drawing)Application.Current.FindResource("DG_Save"), HasFeedBack=true },
				});
				return lb;
			}
		}
	}
}
