/*
 * Reloads the whole month from scratch whenever the checked people change, the month changes or
 * Refresh is pressed. Load replaces the context, runs the presence computation for the month and
 * those people, and rebuilds Persons and Rows. Each row is one day and holds, per shown person, a
 * day view model. That model has the pass presences overlapping the day, the block presences dated
 * on it, and the shifts overlapping it. Every day view model gets the same callback to Load, so a
 * presence or vacation added or changed there reloads everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CSBeHereEFModel;
using Csbehere.CommonControls;
using Csbehere.Data.Other;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using MilaLio;
using MilaLio.Data;

namespace Csbehere.Modules.MonthOverview
{
    /// <summary>
    /// The days of a month for the chosen people: their presences, vacations and holidays and
    /// shifts, from the presence computation; it reloads after every change made in it.
    /// </summary>
    public class MonthOverviewVM : VMBase, IHasContextButtons, IDisposable
    {
        /// <summary>
        /// Starts at the first day of the current month.
        /// </summary>
        private DateTime displayDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        private CsbehereDbContext ctx;
        private List<person> persons = new List<person>();
        private List<GridDayRowVM> rows = new List<GridDayRowVM>();

        public MonthOverviewVM()
        {
            // Any change to the checked people, including adding or removing one, runs a full
            // reload.
            CheckedPeople.CollectionChanged += (s, e) => Load();
            ContextButtons = new[] { new ButtonData { Label = Properties.Labels.Aktualizovat, Command = new RelayCommand(Load), Drawing = (Drawing)Application.Current.FindResource("DG_Refresh"), Key = Key.F5 } };
        }

        public string TabTitle => Properties.Labels.MesicniPrehled;
        public IEnumerable<ButtonData> ContextButtons { get; }
        public SuppressableObservableCollection<person> CheckedPeople { get; } = new SuppressableObservableCollection<person>();

        public DateTime DisplayDate
        {
            get => displayDate;
            set
            {
                // The value is reduced to the 1st of its month, so choosing another day of the
                // month already shown is no change and causes no reload.
                if (SetProperty(ref displayDate, new DateTime(value.Year, value.Month, 1)))
                    Load();
            }
        }

        /// <summary>
        /// The people shown, a column each.
        /// </summary>
        public List<person> Persons { get => persons; private set => SetProperty(ref persons, value); }
        public List<GridDayRowVM> Rows { get => rows; private set => SetProperty(ref rows, value); }

        private void Load()
        {
            // The previous context is released; its entities belong to rows that are replaced
            // below.
            ctx?.Dispose();
            // The context lives with the shown data, whose entities load their navigations lazily.
            ctx = new CsbehereDbContext();
            var ids = CheckedPeople.Select(p => p.personid).ToArray();
            var pc = new PresenceComputer(ctx, DisplayDate, DisplayDate.AddMonths(1), ids);
            // One callback shared by every day view model of this load.
            var reload = new WeakAction(Load);
            // Only checked ids the computation returned are shown, sorted by last name and then
            // first name. Persons is set before Rows, because the row builder below reads it and
            // the view rebuilds its columns on this change.
            Persons = ids.Where(pc.persons.ContainsKey).Select(id => pc.persons[id]).OrderBy(p => p.lastname).ThenBy(p => p.firstname).ToList();
            // Row i covers the half-open interval from DisplayDate plus i days to plus i+1 days,
            // for the computation's day count.
            Rows = Enumerable.Range(0, pc.daycount).Select(i =>
            {
                var row = new GridDayRowVM(new Interval(DisplayDate.AddDays(i), DisplayDate.AddDays(i + 1)));
                foreach (var p in Persons)
                    row.dayPresences[p.personid] = DayOf(pc, p, row.Day, reload);
                return row;
            }).ToList();
        }

        private static PersonDayVM DayOf(PresenceComputer pc, person p, Interval day, WeakAction reload)
        {
            // A person without computed presences gets an empty list rather than a missing key.
            var passes = pc.presencesandpauses.TryGetValue(p, out var list) ? list : new List<Tuple<roundedpresence, List<simplefromtoactivity>>>();
            // A presence belongs to the day when it starts before the day ends and ends after it
            // starts. An open presence counts as ending now. One from 22:00 to 06:00 the next
            // morning appears on both days.
            var presences = passes.Where(t => t.Item1.from < day.To && (t.Item1.to ?? DateTime.Now) > day.From).Select(t => new PersonDayPassPresence(day)
            {
                PersonPresence = new PersonPresence(t.Item1, t.Item1.areaid != null && pc.areas.TryGetValue(t.Item1.areaid.Value, out var a) ? a : null),
                Pauses = t.Item2,
                PassPresenceAddedOrChanged = reload
            });
            // Block presences, such as vacations, match only when their date equals the day's
            // start exactly.
            var blocks = pc.blockpresenceslook[p].Where(b => b.bp.dt == day.From).Select(b => new PersonDayBlockPresence(day) { PersonPresence = new PersonPresence(b), VacationAddedOrChanged = reload });
            // Shifts use the same overlap test on their earliest start and latest end. Adding a
            // presence or a vacation from the day also reloads.
            return new PersonDayVM(new ObservableCollection<PersonDayPassPresence>(presences), new ObservableCollection<PersonDayBlockPresence>(blocks), p, day)
            {
                Shifts = pc.personshifts[p.personid].Where(s => s.mindatetimefrom < day.To && s.maxdatetimeto > day.From).ToList(),
                PresenceAddedCallback = reload,
                VacationAddedCallback = reload
            };
        }

        /// <summary>
        /// Releases the context kept for the shown data.
        /// </summary>
        public void Dispose() => ctx?.Dispose();
    }
}
