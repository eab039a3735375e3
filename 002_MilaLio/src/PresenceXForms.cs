/*
 * Rewrites the activity of presence records by rules, splitting a record at shift or holiday
 * boundaries where needed. Each rule acts only on presences of its source activity and returns the
 * pieces that replace the input. The factories build rules from stored settings, and the two
 * extension methods feed each piece recursively through the rules not yet used. Presences are
 * changed in place, and the splitting happens lazily as results are enumerated.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using CSBeHereEFPlus;
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Plus;

namespace MilaLio
{
	internal static class PresenceXForms
	{
		public interface ITransformer
		{
			bool TransformIfYouCan(presence p, out IEnumerable<presence> xformed);
		}
		internal abstract class ActivityTransformer : ITransformer
		{
			protected readonly activity fromactivity;
			protected readonly activity toactivity;

			protected abstract bool InternalTransformIfYouCan(presence p, out IEnumerable<presence> xformed);

			public ActivityTransformer(activity fromactivity, activity toactivity)
			{
				this.fromactivity = fromactivity;
				this.toactivity = toactivity;
			}

			/// <summary>
			/// A presence with no activity, or with another activity id, is refused without asking
			/// the subclass. The assignment inside the comparison sets the out value to null and
			/// yields false.
			/// </summary>
			public bool TransformIfYouCan(presence p, out IEnumerable<presence> xformed)
				=> p.activity != null && p.activity.activityid == fromactivity.activityid ? InternalTransformIfYouCan(p, out xformed) : (xformed = null) != null;
		}
		internal class OverMidnightTransformer : ActivityTransformer
		{
			public OverMidnightTransformer(activity fromactivity, activity toactivity)
				: base(fromactivity, toactivity)
			{ }

			protected override bool InternalTransformIfYouCan(presence p, out IEnumerable<presence> xformed)
			{
				// Applies when a next area is set and the presence is still open or ends on
				// another day than it starts; a null start with a set end also passes.
				if (p.nextareaid.HasValue && (!p.to.HasValue || p.to.Value.Date != p.from?.Date))
				{
					p.activity = toactivity;
					xformed = new[] { p };
					return true;
				}
				xformed = null;
				return false;
			}
		}
		internal class ScheduleTransformer : ActivityTransformer
		{
			private readonly IEnumerable<(DateTime start, DateTime end)> shifts;

			public ScheduleTransformer(IEnumerable<(DateTime start, DateTime end)> shifts, activity fromactivity, activity toactivity)
				: base(fromactivity, toactivity)
			{
				// Copied to a list so that a deferred query runs once rather than for every
				// presence.
				this.shifts = shifts.ToList();
			}

			/// <summary>
			/// Walks the shifts in order, with p as the current remainder. A remainder wholly
			/// inside a shift is relabeled and the walk stops; otherwise the shift's start and then
			/// its end may each cut off a piece, which is yielded at once. The remainder is always
			/// yielded last.
			/// </summary>
			private IEnumerable<presence> TransformByShifts(presence p)
			{
				foreach ((DateTime start, DateTime end) in shifts)
				{
					if (liesinshift(start, end))
						break; // presence je cela v intervalu
					if (cutatshiftstart(start, out var r))
						yield return r; // presence zacina v odpoledni dobe
					if (cutatshiftend(end, out var q)) // presence konci v odpoledni dobe
						yield return q;
				}
				yield return p;

				bool liesinshift(DateTime start, DateTime end)
				{
					if (p.from != null && p.from >= start && p.to != null && p.to <= end)
					{
						p.activity = toactivity;
						return true;
					}
					return false;
				}
				bool cutatshiftstart(DateTime dt, out presence cuttedoff)
				{
					//neorezovat prezence start před polnocí kdy zacina odpolední doba
					//pokud nebyla ještě ukončena
					if (dt >= DateTime.Now && p.to == null)
					{
						cuttedoff = null;
						return false;
					}
					if (!p.IsReallyInInterval(dt))
					{
						cuttedoff = null;
						return false;
					}
					(cuttedoff, p) = p.Divide(dt);
					// The first part Divide returns is yielded unchanged; the second part, now p,
					// takes the target activity.
					p.activity = toactivity;
					return true;
				}
				bool cutatshiftend(DateTime dt, out presence cuttedoff)
				{
					//neorezávat datum konce presence, pokud nabyla už ukončena a konec bude až v budoucnosti
					if (dt >= DateTime.Now && p.to == null)
					{
						cuttedoff = null;
						return false;
					}
					if (!p.IsReallyInInterval(dt))
					{
						cuttedoff = null;
						return false;
					}
					(cuttedoff, p) = p.Divide(dt);
					// Here the first part takes the target activity, and the remainder returns to
					// the source activity so later shifts can test it.
					cuttedoff.activity = toactivity;
					p.activity = fromactivity;
					return true;
				}
			}

			protected override bool InternalTransformIfYouCan(presence p, out IEnumerable<presence> xformed)
			{
				xformed = TransformByShifts(p);
				// Returns true for every matching presence, even when no shift overlaps it, so
				// callers treat this rule as used.
				return true;
			}
		}

		public static ITransformer CreateGlobalTransformer(activityxform ax, ILookup<int, computeshiftinstances_Result> shifts, IEnumerable<holiday> holidays)
		{
			// A week schedule rule takes the shift instances under its id. An id missing from the
			// lookup gives no shifts, and a null id throws.
			switch (ax.condition)
			{
				case ActivityXFormCondition.OverMidnight: return new OverMidnightTransformer(ax.fromactivity, ax.toactivity);
				case ActivityXFormCondition.WorkSchedule: return new ScheduleTransformer(shifts[ax.weekscheduleid.Value].Select(s => (s.mindatetimefrom.Value, s.maxdatetimeto.Value)), ax.fromactivity, ax.toactivity);
				case ActivityXFormCondition.Holiday: return new ScheduleTransformer(holidays.Select(h => (h.datetimefrom, h.datetimeto)), ax.fromactivity, ax.toactivity);
				default: throw new Exception("unsupported transformation condition!");
			}
		}
		public static ITransformer CreatePDTransformer(personduty_activityxform ax, ILookup<int, computeshiftinstances_Result> shifts)
		{
			return new ScheduleTransformer(shifts[ax.weekscheduleid.NotNullFK()].Select(s => (s.mindatetimefrom.Value, s.maxdatetimeto.Value)), ax.fromactivity, ax.toactivity);
		}

		public static IEnumerable<presence> xformactivities_all(this presence p, IEnumerable<ITransformer> xforms)
		{
			if (p.innerauthenticationids != null)
				throw new ArgumentException("activityxform not possible with inner authentications!");
			IEnumerable<presence> resolved = null;
			var remaining = new List<ITransformer>();
			foreach (var xform in xforms)
				if (resolved == null && xform.TransformIfYouCan(p, out var x))
					resolved = x;
				else
					remaining.Add(xform);
			// The first rule that applies wins, and all the other rules go on to its pieces, so
			// each rule fires at most once along a path and the recursion ends. With rules A, B, C
			// where B applies, the pieces meet A and C.
			return resolved != null
				? resolved.SelectMany(i => i.xformactivities_all(remaining))
				: new[] { p };
		}
		public static IEnumerable<presence> xformactivities_ordered(this presence p, IEnumerable<ITransformer> xforms)
		{
			if (p.innerauthenticationids != null)
				throw new ArgumentException("activityxform not possible with inner authentications!");
			IEnumerable<presence> resolved = null;
			var remaining = new List<ITransformer>();
			foreach (var xform in xforms)
			{
				if (resolved != null)
				{
					remaining.Add(xform);
					continue;
				}
				if (xform.TransformIfYouCan(p, out var x))
					resolved = x;
			}
			// Here the rules that declined before the winner are dropped, so with A, B, C where B
			// applies, the pieces meet only C.
			return resolved != null
				? resolved.SelectMany(i => i.xformactivities_ordered(remaining))
				: new[] { p };
		}
	}
}
