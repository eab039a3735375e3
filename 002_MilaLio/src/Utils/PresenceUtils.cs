using System;
using System.Collections.Generic;
using System.Linq;
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio.Data;

namespace MilaLio.Utils
{
    public static class PresenceUtils
    {
        /// <summary>
        /// One person's authentications in order become stays: each one into an area opens a
        /// stay that the next one ends; the last one stays open. Passes out of every area open
        /// nothing.
        /// </summary>
        public static IEnumerable<presence> presencefromauthentications(IEnumerable<authforpresence> auths)
        {
            var list = auths.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var a = list[i];
                if (a.toareaid == null)
                    continue;
                var next = i + 1 < list.Count ? list[i + 1] : null;
                yield return new presence
                {
                    personid = a.personid,
                    startauthentication = a,
                    personduty = a.personduty,
                    areaid = a.toareaid,
                    activity = a.activity,
                    from = a.requesttime,
                    to = next?.requesttime,
                    nextareaid = next?.toareaid,
                    worktimechanges = new[] { a.createdwtc, next?.createdwtc }.Where(w => w != null).Distinct().ToList()
                };
            }
        }

        /// <summary>
        /// Stays of the same activity and duty where one ends as the next starts join into one
        /// block; the start authentications of the joined ones become its inner ones.
        /// </summary>
        public static IEnumerable<presence> concatenateworkandnonworkblocks(IEnumerable<presence> presences)
        {
            presence block = null;
            foreach (var p in presences)
            {
                if (block != null && block.to != null && block.to == p.from && block.activity == p.activity && block.personduty == p.personduty)
                {
                    if (p.startauthentication != null)
                        (block.innerauthenticationids = block.innerauthenticationids ?? new List<int>()).Add(p.startauthentication.authenticationid);
                    block.to = p.to;
                    block.nextareaid = p.nextareaid;
                    block.worktimechanges = block.worktimechanges.Union(p.worktimechanges).ToList();
                    continue;
                }
                if (block != null)
                    yield return block;
                block = p;
            }
            if (block != null)
                yield return block;
        }

        /// <summary>
        /// Work blocks start rounded up to a multiple of wtr.roundarrival and end rounded down to a
        /// multiple of wtr.rounddeparture, except where another work block ends as one starts or
        /// starts as one ends; other blocks keep their times.
        /// </summary>
        public static IEnumerable<roundedpresence> roundpresence(IEnumerable<presence> presences, worktimerounding wtr)
        {
            var list = presences.ToList();
            bool worktouching(int a, int b) => a >= 0 && b < list.Count && list[a].to == list[b].from
                && list[a].activity?.presencemode == PresenceMode.work && list[b].activity?.presencemode == PresenceMode.work;
            return list.Select((p, i) =>
            {
                var mode = p.activity?.presencemode ?? PresenceMode.nonwork;
                var work = mode == PresenceMode.work;
                return new roundedpresence(p)
                {
                    presencemode = mode,
                    roundedfrom = work && !worktouching(i - 1, i) ? Round(p.from, wtr.roundarrival, true) : p.from,
                    roundedto = work && !worktouching(i, i + 1) ? Round(p.to, wtr.rounddeparture, false) : p.to
                };
            });
        }

        private static DateTime? Round(DateTime? dt, TimeSpan? step, bool up)
        {
            if (dt == null || step == null || step.Value <= TimeSpan.Zero)
                return dt;
            var rest = dt.Value.Ticks % step.Value.Ticks;
            return rest == 0 ? dt : dt.Value.AddTicks(up ? step.Value.Ticks - rest : -rest);
        }

        /// <summary>
        /// The parts of the block (an open one up to now) outside every shift, in order.
        /// </summary>
        public static List<PositiveInterval> FindOutOfShifts(roundedpresence rp, IEnumerable<computepersonshifts_Result> shifts)
        {
            var to = rp.roundedto ?? DateTime.Now;
            if (rp.roundedfrom == null || to < rp.roundedfrom)
                return new List<PositiveInterval>();
            IEnumerable<PositiveInterval> rest = new[] { new PositiveInterval(rp.roundedfrom.Value, to) };
            foreach (var s in shifts.Where(s => s.mindatetimefrom != null && s.maxdatetimeto != null))
                rest = rest.SelectMany(r => r.Except(s.mindatetimefrom.Value, s.maxdatetimeto.Value)).ToList();
            return rest.Where(r => r.Length > TimeSpan.Zero).OrderBy(r => r.From).ToList();
        }

        /// <summary>
        /// Each item from..to cut around its holes: the pieces between them (part) and the holes
        /// themselves (hole), in order; an item without holes stays whole.
        /// </summary>
        public static IEnumerable<TResult> flatten<T, TResult>(IEnumerable<Tuple<T, DateTime?, DateTime?, List<PositiveInterval>>> items,
            Func<T, TResult> whole, Func<T, DateTime?, DateTime?, TResult> part, Func<T, PositiveInterval, TResult> hole)
        {
            foreach (var (item, from, to, holes) in items)
            {
                if (holes.Count == 0 || from == null)
                {
                    yield return whole(item);
                    continue;
                }
                var cursor = from;
                foreach (var h in holes.OrderBy(h => h.From))
                {
                    if (h.From > cursor)
                        yield return part(item, cursor, h.From);
                    yield return hole(item, h);
                    if (h.To > cursor)
                        cursor = h.To;
                }
                if (to == null || to > cursor)
                    yield return part(item, cursor, to);
            }
        }

        /// <summary>
        /// Each item with the automatic pauses inside its work interval (null: not work). Work
        /// counts on over items that touch; at a gap or a non-work item it starts again. When it
        /// reaches after, a pause of length begins, cut at the item's end, and counting starts
        /// again after it.
        /// </summary>
        public static IEnumerable<(T Item, List<Interval> Intervals)> GeneratePauses<T>(IEnumerable<T> items, Func<T, Interval> workinterval, TimeSpan? after, TimeSpan? length)
        {
            var worked = TimeSpan.Zero;
            DateTime? lastend = null;
            foreach (var item in items)
            {
                var pauses = new List<Interval>();
                var w = workinterval(item);
                if (w == null || after == null || length == null || after <= TimeSpan.Zero || length <= TimeSpan.Zero)
                {
                    if (w == null)
                        lastend = null;
                    yield return (item, pauses);
                    continue;
                }
                if (lastend != w.From)
                    worked = TimeSpan.Zero;
                var t = w.From;
                while (t + (after.Value - worked) < w.To)
                {
                    var start = t + (after.Value - worked);
                    var end = start + length.Value < w.To ? start + length.Value : w.To;
                    pauses.Add(new Interval(start, end));
                    worked = TimeSpan.Zero;
                    t = end;
                }
                worked += w.To - t;
                lastend = w.To;
                yield return (item, pauses);
            }
        }

        public static IEnumerable<combinedpresence> computecombinedpresence(this PresenceComputer pc) => computecombinedpresence_all(pc);

        /// <summary>
        /// One item per person and duty valid in the range (and one for what has no duty, when
        /// there is some): the blocks cut around their pauses (the rounding's activity) and
        /// out-of-shift parts (no activity), and the vacation and holiday days, each of the
        /// duty's day hours from the day's start.
        /// </summary>
        public static IEnumerable<combinedpresence> computecombinedpresence_all(this PresenceComputer pc)
            => Combine(pc.persons.Values, pc.presencesandpauses, pc.blockpresenceslook, pc.areas, pc.startdate, pc.enddateplus1);

        internal static List<combinedpresence> Combine(IEnumerable<person> persons, Dictionary<person, List<Tuple<roundedpresence, List<simplefromtoactivity>>>> passpresences,
            ILookup<person, blockpresence_etc> blockpresences, Dictionary<int, area> areas, DateTime startdate, DateTime enddateplus1)
        {
            var result = new List<combinedpresence>();
            foreach (var person in persons)
            {
                var items = new List<(int? persondutyid, onepresence op)>();
                if (passpresences.TryGetValue(person, out var blocks))
                    foreach (var (rp, cuts) in blocks)
                        items.AddRange(Pieces(rp, cuts, areas).Select(op => (rp.persondutyid, op)));
                foreach (var b in blockpresences[person])
                {
                    var duty = b.vac?.personduty ?? person.personduties.Where(pd => pd.fromdate <= b.bp.dt && (pd.todate == null || pd.todate >= b.bp.dt)).DefaultIfNotSingle();
                    items.Add((duty?.persondutyid, new onepresence
                    {
                        activity = b.act,
                        from = b.bp.dt,
                        to = b.bp.dt.AddHours((double)(duty?.dayhours ?? 0)),
                        authorizationmissing = b.vac != null && b.vac.presauthid == null && b.vac.presauth == null,
                        authorizedby = b.vac?.presauth?.personid == null ? new int[0] : new[] { b.vac.presauth.personid.Value }
                    }));
                }
                var duties = person.personduties.Where(pd => pd.fromdate < enddateplus1 && (pd.todate == null || pd.todate >= startdate)).Select(pd => (int?)pd.persondutyid);
                if (items.Any(i => i.persondutyid == null))
                    duties = duties.Append(null);
                result.AddRange(duties.Select(id => new combinedpresence
                {
                    personid = person.personid,
                    persondutyid = id,
                    presence = items.Where(i => i.persondutyid == id).Select(i => i.op).OrderBy(op => op.from).ToList()
                }));
            }
            return result;
        }

        private static IEnumerable<onepresence> Pieces(roundedpresence rp, List<simplefromtoactivity> cuts, Dictionary<int, area> areas)
        {
            var name = rp.areaid != null && areas.TryGetValue(rp.areaid.Value, out var a) ? a.name : null;
            var authorizationmissing = rp.worktimechanges.Any(w => w.presauthid == null && w.presauth == null);
            var authorizedby = rp.worktimechanges.Where(w => w.presauth?.personid != null).Select(w => w.presauth.personid.Value).ToList();
            onepresence piece(activity act, DateTime? from, DateTime? to)
                => new onepresence { activity = act, from = from, to = to, name = name, authorizationmissing = authorizationmissing, authorizedby = authorizedby };
            var cursor = rp.roundedfrom;
            foreach (var c in cuts)
            {
                if (c.From > cursor)
                    yield return piece(rp.activity, cursor, c.From);
                yield return piece(c.Activity, c.From, c.To);
                if (c.To > cursor)
                    cursor = c.To;
            }
            if (cuts.Count == 0 || rp.roundedto == null || rp.roundedto > cursor)
                yield return piece(rp.activity, cursor, rp.roundedto);
        }

        /// <summary>
        /// The combined presence with the data of the duty the payroll needs; what has no duty is
        /// reported as Unknown.
        /// </summary>
        public static IEnumerable<enrichedcombinedpresence> computeenrichedcombinedpresence(this PresenceComputer pc)
            => pc.computecombinedpresence_all().Select(c =>
            {
                var pd = c.persondutyid == null ? null : pc.persons[c.personid].personduties.Single(d => d.persondutyid == c.persondutyid);
                return new enrichedcombinedpresence
                {
                    personid = c.personid,
                    persondutyid = c.persondutyid,
                    presence = c.presence,
                    person = pc.persons[c.personid],
                    reportingtype = pd?.reportingtype ?? ReportingType.Unknown,
                    dayhours = pd?.dayhours,
                    hourlywage = pd?.hourlywage,
                    fixedwage = pd?.fixedwage,
                    mealticketsafterhours = pd?.mealticketafterhours
                };
            }).ToList();

        /// <summary>
        /// The items of the day-sorted source with a row from emptyday for each day of
        /// firstday..lastday that has none; items outside the days are kept in their place.
        /// </summary>
        public static IEnumerable<TResult> addmissingdays<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, DateTime> dayof, DateTime firstday, DateTime lastday, Func<TSource, TResult> selector, Func<DateTime, TResult> emptyday)
        {
            var day = firstday.Date;
            foreach (var item in source)
            {
                var d = dayof(item).Date;
                for (; day < d && day <= lastday; day = day.AddDays(1))
                    yield return emptyday(day);
                if (d == day)
                    day = day.AddDays(1);
                yield return selector(item);
            }
            for (; day <= lastday.Date; day = day.AddDays(1))
                yield return emptyday(day);
        }
    }

    public class combinedpresence
    {
        public int personid { get; set; }
        public int? persondutyid { get; set; }
        public List<onepresence> presence { get; set; }
    }

    public class enrichedcombinedpresence : combinedpresence
    {
        public person person { get; set; }
        public ReportingType reportingtype { get; set; }
        public decimal? dayhours { get; set; }
        public decimal? hourlywage { get; set; }
        public decimal? fixedwage { get; set; }
        public decimal? mealticketsafterhours { get; set; }

        public IEnumerable<onepresence> GetUnauthorized() => presence.Where(p => p.authorizationmissing);
    }

    public static class PresenceModeExtensions
    {
        /// <summary>
        /// Listed in the payroll even with no time.
        /// </summary>
        public static bool IsAlways(this PresenceMode mode) => mode == PresenceMode.always;

        /// <summary>
        /// Shown in the work report.
        /// </summary>
        public static bool ToBeProcessed(this PresenceMode mode) => mode == PresenceMode.work || mode == PresenceMode.always || mode == PresenceMode.registered;

        /// <summary>
        /// Counts as worked time against the shifts.
        /// </summary>
        public static bool ToBeIncluded(this PresenceMode mode) => mode == PresenceMode.work || mode == PresenceMode.always;
    }
}
