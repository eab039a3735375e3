using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;
using Csbehere.Utils;
using MilaLio.Utils;

namespace CSBeHereReports
{
    /// <summary>
    /// The time of one activity of a duty in the payroll.
    /// </summary>
    public class activityandtime
    {
        public activity activity { get; set; }
        public List<onepresence> presences { get; set; }
        public TimeSpan ts { get; set; }

        public static string GetDescriptionFor_Days(List<activityandtime> sums, double dayhours, int shiftcnt, int mealtickets)
            => Describe(sums, a => $"{a.ts.TotalHours / dayhours:0.##} d", $"fond {shiftcnt} d", mealtickets);

        public static string GetDescriptionFor_WageByHours(List<activityandtime> sums, double hourlywage, int mealtickets)
            => Describe(sums, a => $"{a.ts.TotalHours:0.##} h", $"mzda {sums.Where(a => a.activity != null && a.activity.presencemode.ToBeIncluded()).Sum(a => a.ts.TotalHours) * hourlywage:0.##}", mealtickets);

        public static string GetDescriptionFor_FixedWage(double fixedwage, int mealtickets)
            => Describe(new List<activityandtime>(), null, $"mzda {fixedwage:0.##}", mealtickets);

        public static string GetDescriptionFor_Hours(List<activityandtime> sums, double shifthours, int mealtickets)
            => Describe(sums, a => $"{a.ts.TotalHours:0.##} h", $"fond {shifthours:0.##} h", mealtickets);

        /// <summary>
        /// "activity: time" per activity by name (out-of-shift time, without activity, left out),
        /// then the total and the meal tickets.
        /// </summary>
        private static string Describe(List<activityandtime> sums, Func<activityandtime, string> time, string total, int mealtickets)
            => string.Join(", ", sums.Where(a => a.activity != null).OrderBy(a => a.activity.name).Select(a => $"{a.activity.name}: {time(a)}")
                .Append(total).Append($"stravenky {mealtickets}"));
    }

    /// <summary>
    /// A row of the payroll report.
    /// </summary>
    public class reportitem
    {
        public string personname { get; set; }
        public string activityname { get; set; }
    }
}
