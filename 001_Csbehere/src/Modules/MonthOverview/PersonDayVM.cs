/*
 * View model for one person on one day of the month overview. It holds that day's pass presences
 * and block entries, exposes shift intervals and summed times for display, and opens dialogs to
 * insert a pass presence at a clicked position or to add a vacation over selected days. After a
 * successful save it invokes PresenceAddedCallback or VacationAddedCallback. Only ShiftTime and
 * InnerShiftTime raise PropertyChanged; the totals are recomputed on each read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Lantavex.Base;
using Lantavex.Base.Annotations;
using Lantavex.UI.Generic;
using Csbehere.Data.Other;
using Csbehere.Modules.Vacations;
using Csbehere.Utils;
using Csbehere.Utils.Converters;
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.Utils;

namespace Csbehere.Modules.MonthOverview
{
    public sealed class PersonDayVM : INotifyPropertyChanged
    {
        private RelayCommand<ObservableCollection<object>> _addVacation;

        /// <summary>
        /// Each selected row is cast to GridDayRowVM and mapped to the start of this person's day
        /// in that row. A null selection becomes empty, so the dialog then covers only this day.
        /// </summary>
        public RelayCommand<ObservableCollection<object>> AddVacation => _addVacation ?? (_addVacation = 
                                        new RelayCommand<ObservableCollection<object>>(e => 
                                            ShowAddVacationDialog(e.EmptyIfNull().Cast<GridDayRowVM>().Select(vm => vm.dayPresences[Person.personid].Day.From))));

        public WeakAction PresenceAddedCallback { get; set; }
        public WeakAction VacationAddedCallback { get; set; }

        /// <summary>
        /// Finds the gap around currentDateTime. Its start is the end of the latest presence that
        /// ends before that time, or the start of the day; its end is one second before the
        /// earliest presence that starts after it, or the current time. It returns null when that
        /// latest earlier presence is still open. Example: with presences 08:00–12:00 and
        /// 13:00–17:00 and a click at 12:30, the result is 12:00–12:59:59.
        /// </summary>
        private Interval findDefaultInterval(DateTime currentDateTime)
        {
            DateTime from, to;
            if (Presence != null && Presence.Count > 0) // není potřeba odchytávat null - když je false, pak potom to druhé nemusí být testováno
            {
                var passpr = Presence.Where(p => p.IntervalInDay.To < currentDateTime);
                if (passpr.Count() > 0)
                {
                    // Keeps the presence with the latest end. On a tie, the later element wins.
                    var found = passpr.Aggregate((i1, i2) => i1.IntervalInDay.To > i2.IntervalInDay.To ? i1 : i2);
                    if (found.PersonPresence.IsOpen)
                    {
                        //It is off the table, already an open presence in this day:
                        return null;
                    }
                    from = found.IntervalInDay.To;
                }
                else
                {
                    from = Day.From;
                }

                var futurePr = Presence.Where(p => p.IntervalInDay.From > currentDateTime);
                // With no later presence, the gap runs up to the current time.
                to = futurePr.Count() > 0 ? futurePr.Min(p => p.IntervalInDay.From).AddSeconds(-1) : DateTime.Now;
            }
            else
            {
                from = Day.From;
                // On an empty day, the gap is the whole day, cut off at the current time if that
                // comes earlier.
                to = Day.To.Min(DateTime.Now);
            }
            return new Interval(from, to);
        }

        /// <summary>
        /// Zobrazí dialog pro přidání svátku - vše vyplněné - v konec ten poslední a od první - N dat
        /// </summary>
        /// <param name="selectedDays"></param>
        private void ShowAddVacationDialog(IEnumerable<DateTime> selectedDays)
        {
            // Day.From is appended so this day is always included. The vacation then spans from
            // the earliest to the latest of the dates.
            var allSelectedDays = selectedDays.Concat(Day.From).ToList();
            var vacVm = new VacationVM(new CsbehereDbContext(), Person, allSelectedDays.Min(), allSelectedDays.Max());

            // The created vacation returned through the out parameter is discarded.
            if (vacVm.ShowAddDialog(out vacationex _))
            {
                if (vacVm.SaveChangesAndCheckOverlap())
                {
                    VacationAddedCallback?.Invoke();
                }
            }
        }

        public void ShowInsertDialog(double relativeX)
        {
            // relativeX is the click's fraction across the day. For example, 0.5 on a day running
            // 00:00–24:00 gives 12:00.
            DateTime cd = MathUtils.Lerp(Day.From, Day.To, (float)relativeX);
            // A click in the future is refused while any presence is still open on the right.
            if (cd > DateTime.Now)
            {
                if (Presence.Any(p => p.IsRightOpen))
                {
                    MessageBox.Show("Nelze vložit nový záznam před neukončenou prezenci.");
                    return;
                }
            }

            var intrv = findDefaultInterval(cd);

            // A null gap means an open presence precedes the click, so insertion is refused.
            if (intrv == null)
            {
                MessageBox.Show("Nelze vložit před neukončenou prezenci.");
                return;
            }

            var dialog = new EditPresenceDialog();
            // The new presence starts at the clicked time, but never later than the current time.
            var dialogVm = new EditPresenceDialogVM(Person.personid, DateTime.Now.Min(cd));

            dialog.DataContext = dialogVm;
            if (dialogVm.CanEdit)
            {
                if (dialog.ShowDialog() == true)
                {
                    try
                    {
                        dialogVm.Save();
                    }
                    catch (PresenceAlreadyAuthorizedException)
                    {
                        MessageBox.Show("Požadovaná úprava by pozměnila už autorizovanou prezenci.",
                                        "Úprava zamítnuta");
                        return;
                    }

                    PresenceAddedCallback?.Invoke();
                }
            }
            else
            {
                MessageBox.Show("Nemáte oprávnění k úpravám prezence.");
            }
        }

        public ObservableCollection<PersonDayPassPresence> Presence { get; private set; }
        public ObservableCollection<PersonDayBlockPresence> Holidays { get; private set; }

        /// <summary>
        /// This property has a setter only. The outer intervals run from the earliest start to the
        /// latest end, and the inner ones from the latest start to the earliest end. For example, a
        /// shift starting 6:00–7:00 and ending 14:00–15:00 gives 6:00–15:00 outer and 7:00–14:00
        /// inner. A null bound makes .Value throw.
        /// </summary>
        public IEnumerable<computepersonshifts_Result> Shifts
        {
            set
            {
                ShiftTime = value.Select(r => new Interval(r.mindatetimefrom.Value, r.maxdatetimeto.Value)).ToList();
                InnerShiftTime = value.Select(r => new Interval(r.maxdatetimefrom.Value, r.mindatetimeto.Value)).ToList();
            }
        }

        private IEnumerable<Interval> _shifttime;

        public IEnumerable<Interval> ShiftTime
        {
            get => _shifttime;
            set
            {
                _shifttime = value;
                OnPropertyChanged();
            }
        }

        private IEnumerable<Interval> _innerShift;

        public IEnumerable<Interval> InnerShiftTime
        {
            get => _innerShift;
            set
            {
                _innerShift = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Adds the raw in-day lengths of both pass presences and block entries.
        /// </summary>
        public TimeSpan PresenceInDay => Presence.Sum(p => p.IntervalInDay.Length) +
                                         Holidays.Sum(h => h.IntervalInDay.Length);

        public string ProcessedPresenceInDayStr
        {
            get
            {
                var netIncluded = Presence.Sum(p => p.NetIncludedLength) + Holidays.Sum(h => h.NetIncludedLength);
                var netVolume = Presence.Sum(p => p.NetRegisteredLength) + Holidays.Sum(h => h.NetRegisteredLength);
                string str = TimeSpanHMSConverter.ToString(netIncluded);
                // The registered part is appended only when it is positive. For example, 7:30
                // included and 0:45 registered gives "7:30 + 0:45" in the converter's format.
                if (netVolume.Ticks > 0)
                {
                    str += " + " + TimeSpanHMSConverter.ToString(netVolume);
                }
                return str;
            }
        }

        public person Person { get; private set; }
        public Interval Day { get; private set; }

        /// <summary>
        /// The passed collections are stored as given, so later changes made by the caller show up
        /// here.
        /// </summary>
        public PersonDayVM(ObservableCollection<PersonDayPassPresence> presence, ObservableCollection<PersonDayBlockPresence> holidays, person person, Interval day)
        {
            Presence = presence;
            Holidays = holidays;
            Person = person;
            Day = day;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
