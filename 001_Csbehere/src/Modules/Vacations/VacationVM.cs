/*
 * Edits an existing vacation or prepares a new one for a person, inside a database context the
 * caller owns and keeps. The constructors load the person's duties and the activities that are not
 * pass presences. The dialog binds to the properties, and each change re-evaluates IsValid.
 * ShowAddDialog adds a confirmed vacation to the context without saving, so
 * SaveChangesAndCheckOverlap has to follow to write it unless it overlaps another vacation of the
 * same person.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CSBeHereEFModel;
using Csbehere.Utils;
using Lantavex.Base;

namespace Csbehere.Modules.Vacations
{
    /// <summary>
    /// A vacation added by the dialog.
    /// </summary>
    public class vacationex
    {
        /// <summary>
        /// Wraps the vacation that ShowAddDialog added to the context.
        /// </summary>
        public vacationex(vacation vacation)
        {
            this.vacation = vacation;
        }

        public vacation vacation { get; }
    }

    /// <summary>
    /// Edits or adds a vacation of a person in the caller's context: its duty, activity and days
    /// (both included).
    /// </summary>
    public class VacationVM : VMBase
    {
        private readonly CsbehereDbContext ctx;

        /// <summary>
        /// The person is taken from the vacation's duty, so the duty must already be loaded or
        /// loadable.
        /// </summary>
        public VacationVM(vacation v, CsbehereDbContext ctx) : this(ctx, v, v.personduty.personid)
        {
        }

        public VacationVM(CsbehereDbContext ctx, person p, DateTime from, DateTime to)
            : this(ctx, new vacation { fromdate = from.Date, todate = to.Date }, p.personid)
        {
            // Considers the duties in effect on from: started on or before it and open-ended or
            // ending on or after it. The result goes through DefaultIfNotSingle.
            Vacation.personduty = PersonDuties.Where(pd => pd.fromdate <= from && (pd.todate == null || pd.todate >= from)).DefaultIfNotSingle();
        }

        private VacationVM(CsbehereDbContext ctx, vacation v, int personid)
        {
            this.ctx = ctx;
            Vacation = v;
            // The duties are sorted by start date for the dialog's choice.
            PersonDuties = ctx.personduties.Where(pd => pd.personid == personid).OrderBy(pd => pd.fromdate).ToList();
            Activities = ctx.activities.Where(a => !a.passpresence).OrderBy(a => a.name).ToList();
        }

        public vacation Vacation { get; }
        public List<personduty> PersonDuties { get; }
        public List<activity> Activities { get; }

        /// <summary>
        /// Each setter also raises IsValid, since validity depends on all four values.
        /// </summary>
        public personduty PersonDuty { get => Vacation.personduty; set { Vacation.personduty = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsValid)); } }
        public activity Activity { get => Vacation.activity; set { Vacation.activity = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsValid)); } }
        /// <summary>
        /// From and To keep only the date part, so a time picked in the dialog cannot shift the day
        /// comparisons.
        /// </summary>
        public DateTime From { get => Vacation.fromdate; set { Vacation.fromdate = value.Date; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsValid)); } }
        public DateTime To { get => Vacation.todate; set { Vacation.todate = value.Date; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsValid)); } }

        /// <summary>
        /// Both ends are inclusive: From = To is a valid one-day vacation.
        /// </summary>
        public bool IsValid => PersonDuty != null && Activity != null && To >= From;

        public bool ShowEditDialog() => new VacationDialog { DataContext = this }.ShowDialog() == true;

        /// <summary>
        /// The vacation joins the context only after the dialog confirms; nothing is saved here.
        /// </summary>
        public bool ShowAddDialog(out vacationex created)
        {
            created = null;
            if (!ShowEditDialog())
                return false;
            ctx.vacations.Add(Vacation);
            created = new vacationex(Vacation);
            return true;
        }

        /// <summary>
        /// Saves unless another vacation of the person has a day of this one.
        /// </summary>
        public bool SaveChangesAndCheckOverlap()
        {
            // Locals hold plain values for the database query. PersonDuty must be set, which
            // IsValid requires.
            var personid = PersonDuty.personid;
            var id = Vacation.vacationid;
            DateTime from = From, to = To;
            // Both ends are inclusive: an existing vacation from day 10 to 14 overlaps a new one
            // from 14 to 20 because 10 <= 20 and 14 >= 14. The query skips the row with this id,
            // and the second filter drops this very object by reference.
            var overlapping = ctx.vacations.Where(v => v.personduty.personid == personid && v.vacationid != id && v.fromdate <= to && v.todate >= from).ToList()
                .Where(v => v != Vacation).ToList();
            if (overlapping.Any())
            {
                // On overlap nothing is saved, and the listed dates tell the user which vacations
                // collide.
                MessageBox.Show("Dovolená se překrývá s jinou: " + string.Join(", ", overlapping.Select(v => $"{v.fromdate:d} - {v.todate:d}")), "Překryv", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            ctx.SaveChanges();
            return true;
        }
    }
}
