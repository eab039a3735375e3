/*
 * Runs the presence pipeline on times given as hours after one base midnight D. Passes become
 * stays, and stays join into blocks. Blocks are rounded, cut where they leave the shift, flattened
 * into pieces and given pauses. Activity transformers relabel stays by midnight, schedule or
 * holiday. Combining cuts blocks around pauses and adds vacation and holiday rows. Lengths, meal
 * tickets, missing-day filling and interval arithmetic are checked last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.Utils;
using Xunit;

namespace MilaLio.Tests
{
    public class PresenceTests
    {
        /// <summary>
        /// Pass, Stay and Piece add fractional hours to D, so 7 + 53 / 60.0 is 7:53 and 24 + 6 is
        /// six o'clock the next day.
        /// </summary>
        static readonly DateTime D = new DateTime(2024, 3, 4);
        /// <summary>
        /// Work is the only activity with countonlyinfixedschedule set. Other is a second work
        /// activity, and Lunch is non-work.
        /// </summary>
        static readonly activity Work = new activity { activityid = 1, name = "Práce", presencemode = PresenceMode.work, countonlyinfixedschedule = true };
        static readonly activity Other = new activity { activityid = 2, name = "Jiné", presencemode = PresenceMode.work };
        static readonly activity Lunch = new activity { activityid = 3, name = "Oběd", presencemode = PresenceMode.nonwork };

        static authforpresence Pass(int id, double hour, int? area, activity act = null)
            => new authforpresence { authenticationid = id, personid = 1, requesttime = D.AddHours(hour), toareaid = area, activity = act };

        static presence Stay(double from, double to, activity act, int? nextareaid = 1)
            => new presence { personid = 1, from = D.AddHours(from), to = D.AddHours(to), activity = act, nextareaid = nextareaid };

        static onepresence Piece(double from, double to, activity act) => new onepresence { from = D.AddHours(from), to = D.AddHours(to), activity = act };

        [Fact]
        public void PassesBecomeBlocksRoundedCutOutsideTheShiftWithPauses()
        {
            var wtr = new worktimerounding { roundarrival = TimeSpan.FromMinutes(15), rounddeparture = TimeSpan.FromMinutes(15), createpause_after = TimeSpan.FromHours(4), createpause_length = TimeSpan.FromMinutes(30) };
            // Passes at 7:53, 12:00 and 16:07 give two stays. Each stay ends at the next pass and
            // takes that pass's target area, so the last one ends with null.
            var auths = new[] { Pass(1, 7 + 53 / 60.0, 10, Work), Pass(2, 12, 20, Work), Pass(3, 16 + 7 / 60.0, null) };

            var stays = PresenceUtils.presencefromauthentications(auths).ToList();
            Assert.Equal(new[] { (D.AddHours(7 + 53 / 60.0), D.AddHours(12), (int?)20), (D.AddHours(12), D.AddHours(16 + 7 / 60.0), null) },
                stays.Select(s => (s.from.Value, s.to.Value, s.nextareaid)));

            // Both stays are Work, so they join into one block. It starts at the first pass and
            // lists only pass 2 as inner.
            var block = PresenceUtils.concatenateworkandnonworkblocks(stays).Single();
            Assert.Equal(new[] { 2 }, block.innerauthenticationids);
            Assert.Same(auths[0], block.startauthentication);
            // Work 6-8 touching Other 8-10, then a gap to Other 11-12, gives three blocks. A
            // change of activity splits a block just as a gap does.
            Assert.Equal(3, PresenceUtils.concatenateworkandnonworkblocks(new[] { Stay(6, 8, Work), Stay(8, 10, Other), Stay(11, 12, Other) }).Count());

            // With 15-minute rounding, the 7:53 arrival rounds up to 8:00 and the 16:07 departure
            // rounds down to 16:00.
            var rp = PresenceUtils.roundpresence(new[] { block }, wtr).Single();
            Assert.Equal((D.AddHours(8), D.AddHours(16), PresenceMode.work), (rp.roundedfrom.Value, rp.roundedto.Value, rp.presencemode));

            // The shift ends at 14, so the two hours from 14 to 16 come out as the single
            // out-of-shift interval.
            var outs = PresenceUtils.FindOutOfShifts(rp, new[] { new computepersonshifts_Result { mindatetimefrom = D.AddHours(8), maxdatetimeto = D.AddHours(14) } });
            Assert.Equal((D.AddHours(14), D.AddHours(16)), (outs.Single().From, outs.Single().To));

            // The flattened result keeps the block's work mode for 8 to 14 and labels the
            // out-of-shift interval 14 to 16 as outofshift.
            var pieces = PresenceUtils.flatten(new[] { Tuple.Create(rp, rp.roundedfrom, rp.roundedto, outs) },
                r => (f: r.roundedfrom, t: r.roundedto, pm: r.presencemode), (r, f, t) => (f, t, pm: r.presencemode), (r, i) => (f: (DateTime?)i.From, t: (DateTime?)i.To, pm: PresenceMode.outofshift)).ToList();
            Assert.Equal(new[] { (D.AddHours(8), D.AddHours(14), PresenceMode.work), (D.AddHours(14), D.AddHours(16), PresenceMode.outofshift) },
                pieces.Select(p => (p.f.Value, p.t.Value, p.pm)));

            // Only work pieces yield an interval. Six hours from 8 pass the 4-hour limit, so a
            // 30-minute pause starts at 12:00. The outofshift piece gets an empty list.
            var paused = PresenceUtils.GeneratePauses(pieces, p => p.pm == PresenceMode.work ? new Interval(p.f.Value, p.t.Value) : null, wtr.createpause_after, wtr.createpause_length).ToList();
            Assert.Equal(2, paused.Count);
            Assert.Equal((D.AddHours(12), D.AddHours(12.5)), (paused[0].Intervals.Single().From, paused[0].Intervals.Single().To));
            Assert.Empty(paused[1].Intervals);
        }

        [Fact]
        public void RoundingLeavesNonWorkAndChangesOfActivityAndPausesCountOnOverTouchingWork()
        {
            var wtr = new worktimerounding { roundarrival = TimeSpan.FromHours(1), rounddeparture = TimeSpan.FromHours(1), createpause_after = TimeSpan.FromHours(3), createpause_length = TimeSpan.FromHours(1) };
            // A nonwork stay keeps its unrounded 7:30 start even with hourly rounding.
            var rp = PresenceUtils.roundpresence(new[] { Stay(7.5, 9.25, Lunch) }, wtr).Single();
            Assert.Equal((D.AddHours(7.5), PresenceMode.nonwork), (rp.roundedfrom.Value, rp.presencemode));
            // Arrival 6:30 rounds up to 7:00. The change from Work to Other at 10:15 is left
            // unrounded, and only the final departure at 14:30 rounds down to 14:00.
            Assert.Equal(new[] { (7.0, 10.25), (10.25, 14) }, PresenceUtils.roundpresence(new[] { Stay(6.5, 10.25, Work), Stay(10.25, 14.5, Other) }, wtr)
                .Select(r => ((r.roundedfrom.Value - D).TotalHours, (r.roundedto.Value - D).TotalHours)));

            // Work runs 6-8 and 8-12, touching, so 3 hours from 6 is reached at 9 and the pause
            // lands in the second interval. The null breaks the run, and 13-15 alone is under 3
            // hours.
            var work = new[] { new Interval(D.AddHours(6), D.AddHours(8)), new Interval(D.AddHours(8), D.AddHours(12)), null, new Interval(D.AddHours(13), D.AddHours(15)) };
            var r = PresenceUtils.GeneratePauses(work, i => i, wtr.createpause_after, wtr.createpause_length).ToList();
            Assert.Equal(new[] { 0, 1, 0, 0 }, r.Select(i => i.Intervals.Count));
            Assert.Equal(D.AddHours(9), r[1].Intervals[0].From);
        }

        [Fact]
        public void OverMidnightRelabelsOnlyStaysEndingOnAnotherDay()
        {
            // The OverMidnight transformer is built with no shift lookup and no holidays.
            var xf = PresenceXForms.CreateGlobalTransformer(new activityxform { condition = ActivityXFormCondition.OverMidnight, fromactivity = Work, toactivity = Other }, null, null);

            // A stay from 22 to 30 ends the next day and becomes Other, while 8 to 16 stays Work.
            // A stay with no end is relabelled as well.
            Assert.Same(Other, PresenceXForms.xformactivities_all(Stay(22, 30, Work), new[] { xf }).Single().activity);
            Assert.Same(Work, PresenceXForms.xformactivities_all(Stay(8, 16, Work), new[] { xf }).Single().activity);
            Assert.Same(Other, PresenceXForms.xformactivities_all(new presence { personid = 1, from = D.AddHours(22), activity = Work, nextareaid = 1 }, new[] { xf }).Single().activity);
        }

        [Fact]
        public void WorkScheduleAndHolidayCutTheStayAtTheirBounds()
        {
            // One shift instance from 8 to 16 is grouped under weekschedule 4, the id the
            // transformer is given.
            var shifts = new[] { new computeshiftinstances_Result { weekscheduleid = 4, mindatetimefrom = D.AddHours(8), maxdatetimeto = D.AddHours(16) } }.ToLookup(s => s.weekscheduleid);
            var schedule = PresenceXForms.CreateGlobalTransformer(new activityxform { condition = ActivityXFormCondition.WorkSchedule, weekscheduleid = 4, fromactivity = Work, toactivity = Other }, shifts, null);

            // The 6-18 stay is cut at the shift bounds. Only the middle part is relabelled. Only
            // the last part keeps the stay's nextareaid, and the middle part has no start
            // authentication.
            var pieces = PresenceXForms.xformactivities_all(Stay(6, 18, Work), new[] { schedule }).ToList();
            Assert.Equal(new[] { (6.0, 8.0, Work), (8, 16, Other), (16, 18, Work) }, pieces.Select(p => ((p.from.Value - D).TotalHours, (p.to.Value - D).TotalHours, p.activity)));
            Assert.Null(pieces[1].startauthentication);
            Assert.Equal(new int?[] { null, null, 1 }, pieces.Select(p => p.nextareaid));

            // A holiday covering the whole of D relabels the 8-12 stay as one piece.
            var holiday = PresenceXForms.CreateGlobalTransformer(new activityxform { condition = ActivityXFormCondition.Holiday, fromactivity = Work, toactivity = Other }, shifts,
                new[] { new holiday { datetimefrom = D, datetimeto = D.AddDays(1) } });
            Assert.Same(Other, PresenceXForms.xformactivities_all(Stay(8, 12, Work), new[] { holiday }).Single().activity);
        }

        [Fact]
        public void OnlyTheAllVariantRetriesTransformersThatDeclinedBeforeTheMatch()
        {
            // Schedule 1 covers 10-12, inside schedule 2's 8-16. Transformer 1 maps Other to Lunch
            // and transformer 2 maps Work to Other, so on a Work stay transformer 1 declines
            // first.
            var lunchtime = new[] { new computeshiftinstances_Result { weekscheduleid = 1, mindatetimefrom = D.AddHours(10), maxdatetimeto = D.AddHours(12) },
                new computeshiftinstances_Result { weekscheduleid = 2, mindatetimefrom = D.AddHours(8), maxdatetimeto = D.AddHours(16) } }.ToLookup(s => s.weekscheduleid);
            // Each variant gets freshly created transformers, so the two calls share no
            // transformer instances.
            PresenceXForms.ITransformer[] xforms()
                => new[] { PresenceXForms.CreatePDTransformer(new personduty_activityxform { weekscheduleid = 1, fromactivity = Other, toactivity = Lunch }, lunchtime),
                    PresenceXForms.CreatePDTransformer(new personduty_activityxform { weekscheduleid = 2, fromactivity = Work, toactivity = Other }, lunchtime) };

            var all = PresenceXForms.xformactivities_all(Stay(6, 18, Work), xforms()).Select(p => p.activity);
            var ordered = PresenceXForms.xformactivities_ordered(Stay(6, 18, Work), xforms()).Select(p => p.activity);

            // The all variant relabels 8-16 to Other and then retries transformer 1 on that piece,
            // making 10-12 Lunch. The ordered variant never returns to the transformer that
            // already declined.
            Assert.Equal(new[] { Work, Other, Lunch, Other, Work }, all);
            Assert.Equal(new[] { Work, Other, Work }, ordered);
        }

        [Fact]
        public void CombinedPresenceCutsBlocksAroundPausesAndAddsVacationAndHoliday()
        {
            var duty = new personduty { persondutyid = 9, personid = 1, fromdate = D.AddDays(-30), dayhours = 8 };
            var person = new person { personid = 1 };
            person.personduties.Add(duty);
            // The pieces cut from this presence and the vacation row come out with
            // authorizationmissing true, and the holiday row false.
            var unauthorized = new worktimechange();
            var rp = new roundedpresence(new presence { personid = 1, personduty = duty, areaid = 5, activity = Work, from = D.AddHours(8), to = D.AddHours(16), worktimechanges = { unauthorized } })
            { roundedfrom = D.AddHours(8), roundedto = D.AddHours(16), presencemode = PresenceMode.work };
            // Lunch replaces 12 to 12.5, and a null-activity cut replaces 15 to 16. Between the
            // cuts the block's Work returns.
            var cuts = new List<simplefromtoactivity> { new simplefromtoactivity(D.AddHours(12), D.AddHours(12.5), Lunch), new simplefromtoactivity(D.AddHours(15), D.AddHours(16), null) };
            var vacation = new blockpresence_etc { bp = new computeblockpresence_Result { personid = 1, dt = D.AddDays(1), vacationid = 3 }, vac = new vacation { personduty = duty }, act = Other };
            var holiday = new blockpresence_etc { bp = new computeblockpresence_Result { personid = 1, dt = D.AddDays(2) }, act = Lunch };

            // The vacation on D+1 and the holiday on D+2 each become an 8-hour row from midnight,
            // matching the duty's dayhours of 8.
            var c = PresenceUtils.Combine(new[] { person }, new Dictionary<person, List<Tuple<roundedpresence, List<simplefromtoactivity>>>> { [person] = new List<Tuple<roundedpresence, List<simplefromtoactivity>>> { Tuple.Create(rp, cuts) } },
                new[] { vacation, holiday }.ToLookup(b => person), new Dictionary<int, area> { [5] = new area { name = "Dílna" } }, D, D.AddDays(7)).Single();

            Assert.Equal((1, (int?)9), (c.personid, c.persondutyid));
            Assert.Equal(new[] { (8.0, 12.0, Work, true), (12, 12.5, Lunch, true), (12.5, 15, Work, true), (15, 16, null, true), (24, 32, Other, true), (48, 56, Lunch, false) },
                c.presence.Select(p => ((p.from.Value - D).TotalHours, (p.to.Value - D).TotalHours, p.activity, p.authorizationmissing)));
            // The row's name is taken from area 5 in the area dictionary.
            Assert.Equal("Dílna", c.presence[0].name);
        }

        [Fact]
        public void LengthCountsOnlyTheMonthAndAnOpenPieceUntilNow()
        {
            // The piece runs from 22:00 on a month's last day to 6:00 on the next month's first.
            // Two hours count in the first month and six in the next.
            var overnight = new onepresence { from = new DateTime(2024, 1, 31, 22, 0, 0), to = new DateTime(2024, 2, 1, 6, 0, 0) };
            Assert.Equal(TimeSpan.FromHours(2), overnight.getlength(new DateTime(2024, 1, 1)));
            Assert.Equal(TimeSpan.FromHours(6), overnight.getlength(new DateTime(2024, 2, 1)));
            // A piece that ends before it starts has zero length.
            Assert.Equal(TimeSpan.Zero, new onepresence { from = D.AddHours(10), to = D.AddHours(9) }.getlength(new DateTime(2024, 3, 1)));

            // An open piece counts until now, capped at its month's end. The 5-second margin
            // absorbs time passing between the two reads of the clock.
            var open = new onepresence { from = DateTime.Now.AddMinutes(-30) };
            var month = new DateTime(open.from.Value.Year, open.from.Value.Month, 1);
            var expected = (DateTime.Now < month.AddMonths(1) ? DateTime.Now : month.AddMonths(1)) - open.from.Value;
            Assert.InRange(open.getlength(month), expected - TimeSpan.FromSeconds(5), expected + TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void AMealTicketGoesToADayWithEnoughCountedTime()
        {
            // Day D has 3 + 3 hours of Work and Other. Day D+1 has 5 hours of Work and 2 of Lunch.
            // With a 6-hour limit only D earns a ticket, on its first piece, so Lunch does not
            // count toward D+1.
            var pieces = new List<onepresence> { Piece(6, 9, Work), Piece(9, 12, Other), Piece(24 + 6, 24 + 11, Work), Piece(24 + 11, 24 + 13, Lunch), Piece(48 + 8, 48 + 9, null) };

            mealticketcomputations.fillmealtickes(pieces, 6m);
            Assert.Equal(new int?[] { 1, 0, 0, 0, 0 }, pieces.Select(p => p.mealtickets));

            // A null limit resets every piece to 0 rather than leaving the earlier tickets.
            mealticketcomputations.fillmealtickes(pieces, null);
            Assert.All(pieces, p => Assert.Equal(0, p.mealtickets));

            // Neither calendar day reaches 6 hours on its own (2 before midnight, 5.5 after). The
            // ticket still goes to the first piece, so the night shift is counted as one stretch
            // of 7.5 hours.
            var nightshift = new List<onepresence> { Piece(22, 26, Work), Piece(26, 26.5, Lunch), Piece(26.5, 30, Work) };
            mealticketcomputations.fillmealtickes(nightshift, 6m);
            Assert.Equal(new int?[] { 1, 0, 0 }, nightshift.Select(p => p.mealtickets));

            // Three hours on D are not enough and eight on D+1 are, so the ticket goes to the
            // second day's piece.
            var shortthenlong = new List<onepresence> { Piece(6, 9, Work), Piece(24 + 6, 24 + 14, Work) };
            mealticketcomputations.fillmealtickes(shortthenlong, 6m);
            Assert.Equal(new int?[] { 0, 1 }, shortthenlong.Select(p => p.mealtickets));
        }

        [Fact]
        public void MissingDaysGetAnEmptyRowAndItemsOutsideTheRangeStay()
        {
            var days = new[] { 0, 2, 2, 4 }.Select(d => D.AddDays(d));

            // Items pass through with "x", and each missing day from 1 through 5 gets an "e" row.
            // Day 0, before the range, is kept. Day 2 appears twice with no filler, and the end
            // day 5 is included.
            var rows = days.addmissingdays(d => d, D.AddDays(1), D.AddDays(5), d => "x" + (d - D).Days, d => "e" + (d - D).Days);

            Assert.Equal(new[] { "x0", "e1", "x2", "x2", "e3", "x4", "e5" }, rows);
        }

        [Fact]
        public void IntervalsIntersectAndExceptByTheirBounds()
        {
            // Disjoint intervals intersect to a negative interval, while the overload taking
            // bounds gives an empty one at 11:00. Intervals that only touch at 10 do not count as
            // intersecting.
            var morning = new Interval(D.AddHours(8), D.AddHours(10));
            Assert.True(morning.Intersect(new Interval(D.AddHours(11), D.AddHours(12))).IsNegative);
            Assert.Equal((D.AddHours(11), D.AddHours(11)), (morning.Intersect(D.AddHours(11), D.AddHours(12)).From, morning.Intersect(D.AddHours(11), D.AddHours(12)).To));
            Assert.False(morning.IsIntersecting(new Interval(D.AddHours(10), D.AddHours(11))));

            // Removing 10-11 from 9-12 leaves two parts. A removal starting at the end returns the
            // same instance, and PositiveInterval rejects an end before its start.
            var day = new PositiveInterval(D.AddHours(9), D.AddHours(12));
            Assert.Equal(new[] { (9.0, 10.0), (11, 12) }, day.Except(D.AddHours(10), D.AddHours(11)).Select(i => ((i.From - D).TotalHours, (i.To - D).TotalHours)));
            Assert.Same(day, day.Except(D.AddHours(12), D.AddHours(13)).Single());
            Assert.Throws<ArgumentException>(() => new PositiveInterval(D.AddHours(2), D.AddHours(1)));
        }
    }
}
