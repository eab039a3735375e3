using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CSBeHereEFModel
{
    public partial class CsbehereDbContext
    {
        /// <summary>
        /// The shifts of every week schedule on the days from..lastday, both included.
        /// </summary>
        public IQueryable<computeshiftinstances_Result> computeshiftinstances(DateTime from, DateTime lastday)
            => Shifts.Expand(weekschedules.Include(w => w.weekscheduleshifts).ToList(), from, lastday).AsQueryable();

        /// <summary>
        /// The shifts of every person duty on the days from..lastday, both included.
        /// </summary>
        public IQueryable<computepersonshifts_Result> computepersonshifts(DateTime from, DateTime lastday)
            => Shifts.PersonShifts(DutiesWithSchedule(from, lastday.AddDays(1)), from, lastday).AsQueryable();

        /// <summary>
        /// The shifts of every person duty that take place in [from, end).
        /// </summary>
        public IQueryable<computepersonshifts_Result> computepersonshiftsreal(DateTime from, DateTime end)
            => Shifts.PersonShiftsReal(DutiesWithSchedule(from.AddDays(-1), end), from, end).AsQueryable();

        public IQueryable<computeadvancedshifts_Result> computeadvancedshifts(DateTime from, DateTime lastday, DateTime referencedate)
            => Shifts.AdvancedShifts(advancedschedules.Include(a => a.advancedscheduleweeks.Select(w => w.weekschedule.weekscheduleshifts)).ToList(), from, lastday, referencedate).AsQueryable();

        private List<personduty> DutiesWithSchedule(DateTime from, DateTime end)
            => personduties.Include(pd => pd.weekschedule.weekscheduleshifts)
                .Where(pd => pd.weekscheduleid != null && pd.fromdate < end && (pd.todate == null || pd.todate >= from)).ToList();
    }

    /// <summary>
    /// Week schedules expanded into shift instances.
    /// </summary>
    public static class Shifts
    {
        public static IEnumerable<DateTime> Days(DateTime from, DateTime lastday)
        {
            for (var d = from.Date; d <= lastday.Date; d = d.AddDays(1))
                yield return d;
        }

        public static List<computeshiftinstances_Result> Expand(IEnumerable<weekschedule> schedules, DateTime from, DateTime lastday)
            => (from ws in schedules
                from d in Days(@from, lastday)
                from s in ws.weekscheduleshifts
                where s.weekday == d.DayOfWeek
                select Instance(new computeshiftinstances_Result { weekscheduleid = ws.weekscheduleid }, s, d)).ToList();

        /// <summary>
        /// The shifts of each duty's week schedule on the days the duty is valid (todate included).
        /// </summary>
        public static List<computepersonshifts_Result> PersonShifts(IEnumerable<personduty> duties, DateTime from, DateTime lastday)
            => (from pd in duties
                where pd.weekschedule != null
                from d in Days(@from, lastday)
                where pd.fromdate.Date <= d && (pd.todate == null || pd.todate.Value.Date >= d)
                from s in pd.weekschedule.weekscheduleshifts
                where s.weekday == d.DayOfWeek
                select Instance(new computepersonshifts_Result { personid = pd.personid, persondutyid = pd.persondutyid, weekscheduleid = pd.weekschedule.weekscheduleid, hours = s.hours }, s, d)).ToList();

        /// <summary>
        /// The shifts whose time from the earliest start to the latest end meets [from, end), so a
        /// night shift of the day before from is among them.
        /// </summary>
        public static List<computepersonshifts_Result> PersonShiftsReal(IEnumerable<personduty> duties, DateTime from, DateTime end)
            => PersonShifts(duties, from.AddDays(-1), end).Where(s => s.mindatetimefrom < end && s.maxdatetimeto > from).ToList();

        /// <summary>
        /// The week schedules of an advanced schedule take turns week by week: the week starting on
        /// the reference date has the first, the next week the second, and so on round.
        /// </summary>
        public static List<computeadvancedshifts_Result> AdvancedShifts(IEnumerable<advancedschedule> schedules, DateTime from, DateTime lastday, DateTime referencedate)
            => (from a in schedules
                let weeks = a.advancedscheduleweeks.OrderBy(w => w.position).ToList()
                where weeks.Count > 0
                from d in Days(@from, lastday)
                let week = weeks[(int)(((long)Math.Floor((d - referencedate.Date).TotalDays / 7) % weeks.Count + weeks.Count) % weeks.Count)]
                from s in week.weekschedule.weekscheduleshifts
                where s.weekday == d.DayOfWeek
                select Instance(new computeadvancedshifts_Result { advancedscheduleid = a.advancedscheduleid, weekscheduleid = week.weekscheduleid }, s, d)).ToList();

        private static T Instance<T>(T r, weekscheduleshift s, DateTime d) where T : computeshiftinstances_Result
        {
            r.mindatetimefrom = d + s.mintimefrom;
            r.maxdatetimefrom = d + s.maxtimefrom;
            r.mindatetimeto = d.AddDays(s.mintimeto <= s.mintimefrom ? 1 : 0) + s.mintimeto;
            r.maxdatetimeto = d.AddDays(s.maxtimeto <= s.mintimefrom ? 1 : 0) + s.maxtimeto;
            return r;
        }
    }
}
