using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;
using MilaLio.Utils;

namespace Csbehere.Utils
{
    /// <summary>
    /// One piece of the combined presence: a part of a block, a pause (the rounding's activity),
    /// an out-of-shift part (no activity) or a vacation or holiday day.
    /// </summary>
    public class onepresence
    {
        public activity activity { get; set; }
        public DateTime? from { get; set; }
        public DateTime? to { get; set; }
        /// <summary>
        /// The area of the stay.
        /// </summary>
        public string name { get; set; }
        public int? mealtickets { get; set; }
        public IEnumerable<int> authorizedby { get; set; } = new int[0];
        public bool authorizationmissing { get; set; }

        /// <summary>
        /// The length of the part inside the month that starts at month; an open piece lasts until
        /// now, and a piece with no start begins with the month.
        /// </summary>
        public TimeSpan getlength(DateTime month)
        {
            var start = from == null || from < month ? month : from.Value;
            var end = to ?? DateTime.Now;
            if (end > month.AddMonths(1))
                end = month.AddMonths(1);
            return end > start ? end - start : TimeSpan.Zero;
        }

        public string TimeDescription() => $"{from:d.M.yyyy H:mm} - {to:H:mm}";
    }

    public static class mealticketcomputations
    {
        /// <summary>
        /// A day whose pieces of counted activity last at least mealticketafterhours earns one
        /// meal ticket, put on its first such piece; every other piece gets 0. Pieces that follow
        /// one another without a gap (a presence cut by its pauses) count towards the day the
        /// first of them began.
        /// </summary>
        public static void fillmealtickes(IEnumerable<onepresence> presence, decimal? mealticketafterhours)
        {
            foreach (var p in presence)
                p.mealtickets = 0;
            if (mealticketafterhours == null)
                return;
            var counted = new List<(DateTime day, onepresence p)>();
            var first = DateTime.MinValue;
            DateTime? end = null;
            foreach (var p in presence.Where(p => p.from != null))
            {
                if (p.from != end)
                    first = p.from.Value.Date;
                end = p.to;
                if (p.activity != null && p.activity.presencemode.ToBeIncluded())
                    counted.Add((first, p));
            }
            foreach (var day in counted.GroupBy(x => x.day, x => x.p))
                if (day.Sum(p => (p.to ?? DateTime.Now) > p.from ? (p.to ?? DateTime.Now) - p.from.Value : TimeSpan.Zero).TotalHours >= (double)mealticketafterhours.Value)
                    day.First().mealtickets = 1;
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// The only element, or default when there is none or more than one.
        /// </summary>
        public static T DefaultIfNotSingle<T>(this IEnumerable<T> source)
        {
            var two = source.Take(2).ToList();
            return two.Count == 1 ? two[0] : default(T);
        }

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, T item) => source.Append(item);

        public static TimeSpan Sum<T>(this IEnumerable<T> source, Func<T, TimeSpan> selector) => new TimeSpan(source.Sum(i => selector(i).Ticks));

        public static DateTime Min(this DateTime a, DateTime b) => a < b ? a : b;
    }

    public static class MathUtils
    {
        public static DateTime Lerp(DateTime from, DateTime to, float t) => from + TimeSpan.FromTicks((long)((to - from).Ticks * (double)t));
    }
}
