/*
 * Loads the data needed to compute presence for a date range and an optional set of person ids:
 * authentications, block presences, shift instances, holidays, duties, areas and rounding rules.
 * From these it builds each person's rounded presence intervals with generated pauses. The
 * constructor registers its queries as Z.EntityFramework.Plus futures, so they are sent together
 * in one batch when the first one is read. Results stay in public fields. GetNotAuthPersons passes
 * the instance to PresenceUtils.computecombinedpresence and selects the persons who have presence
 * without authorization.
 */
using CSBeHereEFModel;
using Csbehere.Utils;
using MilaLio.Data;
using MilaLio.Utils;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Z.EntityFramework.Plus;

namespace MilaLio
{
    public class PresenceComputer
    {
        /// <summary>
        /// Inclusive first day of the range.
        /// </summary>
        public readonly DateTime startdate;
        /// <summary>
        /// Exclusive end of the range: for March 1 to 31 it is April 1.
        /// </summary>
        public readonly DateTime enddateplus1;
        /// <summary>
        /// When null, no person filter is applied, and persons, authentications and block presences
        /// are loaded for everyone.
        /// </summary>
        public readonly int[] personids;
        /// <summary>
        /// Keyed by personid, loaded with each person's duties and their activity transforms.
        /// </summary>
        public Dictionary<int, person> persons;

        /// <summary>
        /// Each value pairs a rounded presence with its segments ordered by start. Out-of-shift
        /// intervals carry a null activity, and generated pauses carry the rounding's activity.
        /// Only persons with at least one authentication get an entry.
        /// </summary>
        public readonly Dictionary<person, List<Tuple<roundedpresence, List<simplefromtoactivity>>>> presencesandpauses;

        /// <summary>
        /// TimeSpan.Days truncates, so March 1 to April 1 gives 31.
        /// </summary>
        public int daycount { get { return (enddateplus1 - startdate).Days; } }

        public readonly List<blockpresence_etc> blockpresences;
        /// <summary>
        /// Keyed by the person object taken from persons, not by id.
        /// </summary>
        public readonly ILookup<person, blockpresence_etc> blockpresenceslook;

        public readonly Dictionary<int, area> areas;

        /// <summary>
        /// Shift instances grouped by personid. They are used to find the parts of a presence that
        /// fall outside the person's shifts.
        /// </summary>
        public readonly ILookup<int, computepersonshifts_Result> personshifts;

        public PresenceComputer(CsbehereDbContext dbctx, DateTime startdate, DateTime enddateplus1, int[] personids)
        {
            this.startdate = startdate;
            this.enddateplus1 = enddateplus1;
            this.personids = personids;

            IQueryable<authentication> authsqry = dbctx.computeauthentications(startdate, enddateplus1);
            // This procedure takes an inclusive last day, while the other queries take the
            // exclusive enddateplus1.
            IQueryable<computeblockpresence_Result> blockpresenceframe = dbctx.computeblockpresence(startdate, enddateplus1.AddDays(-1)); //last day inclusive
            IQueryable<person> prsqry = dbctx.persons.AsQueryable();
            if (personids != null)
            {
                authsqry =
                    authsqry.Where(a => personids.Contains(a.personid.Value));
                blockpresenceframe =
                    blockpresenceframe.Where(bp2 =>
                        personids.Contains(bp2.personid));
                prsqry = prsqry.Where(a => personids.Contains(a.personid));
            }

            // Future only registers the query. Nothing runs until one of the futures is
            // enumerated.
            var personsfuture =
                prsqry.Include(p => p.personduties.Select(pd => pd.personduty_activityxforms)).Future();
            // The window starts one day before startdate, so shift instances beginning the day
            // before are included. The ordering keeps each weekscheduleid group chronological.
            var shiftsfuture =
                dbctx.computeshiftinstances(startdate.AddDays(-1), enddateplus1)
                    .OrderBy(s => s.weekscheduleid)
                    .ThenBy(s => s.mindatetimefrom)
                    .Future();
            var holidaysfuture =
                (from h in dbctx.holidays where h.dt >= startdate && h.dt < enddateplus1 orderby h.dt select h)
                    .Future();
            var activitiesfuture = dbctx.activities.Future();
            var areasfuture = dbctx.areas.Future();

            dbctx.teams.Future();

            var wtrxformsq = dbctx.worktimeroundings.Include(wtr => wtr.activityxforms).Future();
            var personshiftsfuture = dbctx.computepersonshiftsreal(startdate, enddateplus1).Future();

            // Left join, so vac is null for block presences without a vacation.
            var blockpresencesq =
                (from bp in blockpresenceframe
                 join vac in dbctx.vacations on bp.vacationid equals (int?)vac.vacationid into vac2
                 from vac in vac2.DefaultIfEmpty()
                 select new { bp, vac, vac.presauth })
                    .Future();

            var authentications =
                authsqry.OrderBy(a => a.personid).OrderBy(a => a.requesttime).ThenBy(a => a.dbwritetime); //keep for checking chronology

            var authsfuture =
                authentications.Select(a => new
                {
                    a.authenticationid,
                    personid = a.personid.Value,
                    a.requesttime,
                    a.toareaid,
                    a.persondutyid,
                    a.activityid,
                    a.note,
                    a.createdwtc,
                    a.authtype,
                    a.authentdeviceid,
                    _presauth = a.createdwtc.presauth
                }).Future();

            // The first materialization sends every pending future in a single round trip.
            var activities = activitiesfuture.ToDictionary(a => a.activityid);
            var shifts = shiftsfuture.ToLookup(s => s.weekscheduleid);
            var holidays = holidaysfuture.ToList();
            persons = personsfuture.ToDictionary(p => p.personid);
            // Flattens the duties of all loaded persons. A duty id appearing twice would make
            // ToDictionary throw.
            var personduties = persons.SelectMany(p => p.Value.personduties).ToDictionary(pd => pd.persondutyid);

            // The Select is not materialized, so the duty transformers are created again, in
            // ascending pdactxformid order, each time the sequence is enumerated.
            var persondutyxforms =
                personduties.Values.ToDictionary(pd => pd,
                    pd =>
                        pd.personduty_activityxforms.OrderBy(pax => pax.pdactxformid)
                            .Select(ax => PresenceXForms.CreatePDTransformer(ax, shifts)));

            areas = areasfuture.ToDictionary(a => a.areaid);

            personshifts = personshiftsfuture.ToLookup(ps => ps.personid);

            // Global transformers per rounding rule, built once into a list that keeps the
            // activityxformid order.
            var wtrxforms =
                wtrxformsq.ToDictionary(wtr => wtr,
                    wtr => wtr.activityxforms.OrderBy(ax => ax.activityxformid).Select(ax => PresenceXForms.CreateGlobalTransformer(ax, shifts, holidays)).ToList());

            // An authentication without an explicit duty takes the person's duty valid on the
            // request date, one without an activity the default activity of its area. Lookups by id throw if a person, duty or activity was not loaded.
            presencesandpauses =
                (from ar in authsfuture
                     .Select(a => new authforpresence()
                     {
                         authenticationid = a.authenticationid,
                         personid = a.personid,
                         requesttime = a.requesttime,
                         toareaid = a.toareaid,
                         personduty = a.persondutyid == null
                             ? persons[a.personid].personduties
                                 .Where(pd => pd.fromdate <= a.requesttime && (pd.todate == null || pd.todate >= a.requesttime.Date))
                                 .DefaultIfNotSingle()
                             : personduties[a.persondutyid.Value],
                         activity = a.activityid != null ? activities[a.activityid.Value] : a.toareaid != null ? areas[a.toareaid.Value].activity : null,
                         note = a.note,
                         createdwtc = a.createdwtc,
                         authtype = a.authtype,
                         authentdeviceid = a.authentdeviceid,
                     })
                     .ToLookup(au => au.personid)
                 let person = persons[ar.Key]
                 let wtr = person.effworktimerounding
                 select new
                 {
                     // Presences come from the authentications. Duty transforms run first, then
                     // the global transforms of the person's effective rounding. The results are
                     // concatenated and rounded. A presence is kept only if it overlaps
                     // [startdate, enddateplus1), and an open end counts as overlapping. For
                     // activities counting only in a fixed schedule, the parts outside the
                     // person's shifts are split off as outofshift. Only work segments feed pause
                     // generation, with an open end taken as now: a segment from 08:00 open at
                     // 10:00 becomes 08:00–10:00. Segments whose start is after their end yield
                     // null. The results are then regrouped by the original presence.
                     person,
                     presence = PresenceUtils.GeneratePauses(
                             PresenceUtils.flatten(
                                 PresenceUtils.roundpresence(
                                         PresenceUtils.concatenateworkandnonworkblocks(
                                             PresenceUtils.presencefromauthentications(ar)
                                                 .SelectMany(p => p.personduty != null ? PresenceXForms.xformactivities_ordered(p, persondutyxforms[p.personduty]) : new[] { p })
                                                 .SelectMany(p => PresenceXForms.xformactivities_all(p, wtrxforms[wtr]))),
                                         wtr)
                                     .Where(p => (p.@from == null || p.@from < enddateplus1) && (p.to == null || p.to > startdate))
                                     .Select(rp => new roundedpresenceandpauses(rp, rp.activity?.countonlyinfixedschedule ?? false
                                         ? PresenceUtils.FindOutOfShifts(rp, personshifts[person.personid])
                                         : new List<PositiveInterval>()))
                                     .Select(rpap => new Tuple<roundedpresenceandpauses, DateTime?, DateTime?, List<PositiveInterval>>
                                         (rpap, rpap.rp.roundedfrom, rpap.rp.roundedto, rpap.pauses)),
                                 rpap => new { rpap, f = rpap.rp.roundedfrom, t = rpap.rp.roundedto, pm = rpap.rp.presencemode },
                                 (rpap, f, t) => new { rpap, f, t, pm = rpap.rp.presencemode },
                                 (rpap, i) => new { rpap, f = (DateTime?)i.From, t = (DateTime?)i.To, pm = PresenceMode.outofshift }),
                             i => i.pm == PresenceMode.work && (i.t == null || i.f.Value <= i.t.Value)
                                 ? new Interval(i.f.Value, i.t ?? DateTime.Now)
                                 : null,
                             wtr.createpause_after, wtr.createpause_length)
                         .GroupBy(ai => ai.Item.rpap)
                         .Select(i =>
                             new Tuple<roundedpresence, List<simplefromtoactivity>>(i.Key.rp,
                                 i.Key.pauses.Select(p => new simplefromtoactivity(p.From, p.To, null))
                                     .Concat(i.SelectMany(i2 => i2.Intervals).Select(i3 => new simplefromtoactivity(i3.From, i3.To, wtr.activity)))
                                     .OrderBy(i4 => i4.From).ToList()))
                 })
                .ToDictionary(i => i.person, i => i.presence.ToList());

            // Indexing activities throws if a block presence refers to an activity that was not
            // loaded.
            blockpresences =
                blockpresencesq.Select(bp => new blockpresence_etc() {bp = bp.bp, vac = bp.vac, act = activities[bp.bp.activityid]}).ToList();
            // Throws if a block presence belongs to a person missing from persons.
            blockpresenceslook = blockpresences.ToLookup(bp => persons[bp.bp.personid]);
        }


        /// <summary>
        /// Returns each person at most once who has a combined presence entry with
        /// authorizationmissing set. Entries with no duty count. Entries whose duty is
        /// persondutynotreported are ignored. Single throws if the entry's duty is not among the
        /// person's loaded duties.
        /// </summary>
        public List<person> GetNotAuthPersons()
        {
            return (from p in
                    PresenceUtils.computecombinedpresence(this).ToList()
                    where
                        (p.persondutyid == null ||
                        persons[p.personid].personduties.Single(pd => pd.persondutyid == p.persondutyid).reportingtype != ReportingType.persondutynotreported) &&
                        p.presence.Any(pr => pr.authorizationmissing) select p.personid)
                        .Distinct()
                        .Select(p => persons[p])
                        .ToList();
        }
    }
}
