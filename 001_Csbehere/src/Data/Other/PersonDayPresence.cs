using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Lantavex.Base;
using Lantavex.UI.Generic;
using Csbehere.Utils;
using MilaLio;
using MilaLio.Data;
using MilaLio.Utils;

namespace Csbehere.Data.Other
{
    /// <summary>
    /// A presence as a day of the month overview shows it: its part in the day, and the commands
    /// on it.
    /// </summary>
    public abstract class PersonDayPresence : VMBase
    {
        private PersonPresence personPresence;

        protected PersonDayPresence(Interval day)
        {
            Day = day;
            EditPresence = new RelayCommand<object>(o => showEditDialog());
            DeletePresence = new RelayCommand<object>(o =>
            {
                if (MessageBox.Show("Opravdu smazat?", "Smazání", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    DeleteThisPresence();
            }, o => hasRights());
            AuthorizePresence = new RelayCommand<object>(o => authorize(), o => IsAuthorizable && hasRights());
        }

        public Interval Day { get; }

        public PersonPresence PersonPresence
        {
            get => personPresence;
            set
            {
                personPresence = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IntervalInDay));
            }
        }

        /// <summary>
        /// The pauses and out-of-shift parts of the presence.
        /// </summary>
        public IEnumerable<simplefromtoactivity> Pauses { get; set; } = Enumerable.Empty<simplefromtoactivity>();

        public Interval IntervalInDay => PersonPresence.Interval.Intersect(Day.From, Day.To);

        public bool IsRightOpen => PersonPresence.IsOpen;

        /// <summary>
        /// The time of the day without its pauses when the activity counts as worked.
        /// </summary>
        public TimeSpan NetIncludedLength => PersonPresence.Activity != null && PersonPresence.Activity.presencemode.ToBeIncluded() ? NetLength : TimeSpan.Zero;

        /// <summary>
        /// The same for an activity only reported, not counted.
        /// </summary>
        public TimeSpan NetRegisteredLength => PersonPresence.Activity != null && PersonPresence.Activity.presencemode.ToBeProcessed() && !PersonPresence.Activity.presencemode.ToBeIncluded() ? NetLength : TimeSpan.Zero;

        private TimeSpan NetLength
        {
            get
            {
                var inday = IntervalInDay;
                var net = inday.Length - Pauses.Select(p => new Interval(p.From, p.To)).Where(p => p.IsIntersecting(inday)).Sum(p => p.Intersect(inday).Length);
                return net > TimeSpan.Zero ? net : TimeSpan.Zero;
            }
        }

        public RelayCommand<object> EditPresence { get; }
        public RelayCommand<object> DeletePresence { get; }
        public RelayCommand<object> AuthorizePresence { get; }

        public abstract RelayCommand<object> EndPresence { get; }
        public abstract void showEditDialog();
        protected abstract void DeleteThisPresence();
        protected abstract bool hasRights();
        protected abstract void authorize();
        public abstract bool IsAuthorizable { get; }
        protected abstract int _personID { get; }
    }
}
