/*
 * Exercises the schedule, presence, rights and relocation functions on in-memory entity graphs,
 * with the Monday Mon as the anchor for every date. The helpers build week schedules, shifts and
 * accepted passes with only the fields these functions read. Pass gives requesttime and
 * dbwritetime the same moment and always uses person 1. One test builds queries on
 * CsbehereDbContext only to check that they translate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;
using Xunit;

namespace MilaLio.Tests
{
    public class DatabaseFunctionsTests
    {
        static readonly DateTime Mon = new DateTime(2024, 1, 1);

        /// <summary>
        /// Each shift has a window for its start and another for its end. hours defaults to 8, and
        /// PersonShifts copies that value into each shift it returns.
        /// </summary>
        static weekscheduleshift Shift(DayOfWeek day, string minfrom, string maxfrom, string minto, string maxto, decimal hours = 8)
            => new weekscheduleshift { weekday = day, mintimefrom = TimeSpan.Parse(minfrom), maxtimefrom = TimeSpan.Parse(maxfrom), mintimeto = TimeSpan.Parse(minto), maxtimeto = TimeSpan.Parse(maxto), hours = hours };

        static weekschedule Schedule(int id, params weekscheduleshift[] shifts)
            => new weekschedule { weekscheduleid = id, weekscheduleshifts = shifts.ToList() };

        /// <summary>
        /// A 22:00 to 06:00 shift on all seven weekdays, so every date in a range yields one night
        /// shift.
        /// </summary>
        static weekschedule EveryNight(int id)
            => Schedule(id, Enum.GetValues<DayOfWeek>().Select(d => Shift(d, "22:00", "22:00", "06:00", "06:00")).ToArray());

        static authentication Pass(int id, DateTime time, int? areaid, worktimechange createdby = null)
            => new authentication { authenticationid = id, personid = 1, accepted = true, requesttime = time, dbwritetime = time, toareaid = areaid, createdwtc = createdby };

        [Fact]
        public void ShiftsOfTheWeekdayWithTheirWindowsAndOverMidnight()
        {
            var ws = Schedule(3, Shift(DayOfWeek.Monday, "06:00", "06:30", "14:00", "14:30"), Shift(DayOfWeek.Wednesday, "22:00", "22:00", "06:00", "06:00"));

            // The range Mon to Mon+2 includes Wednesday, so its night shift appears even though it
            // ends on Thursday.
            var r = Shifts.Expand(new[] { ws }, Mon, Mon.AddDays(2)).OrderBy(s => s.mindatetimefrom).ToList();

            Assert.Equal(2, r.Count);
            Assert.Equal((Mon.AddHours(6), Mon.AddHours(6.5), Mon.AddHours(14), Mon.AddHours(14.5)), (r[0].mindatetimefrom.Value, r[0].maxdatetimefrom.Value, r[0].mindatetimeto.Value, r[0].maxdatetimeto.Value));
            // The end, 06:00, is earlier than the start, 22:00, so the end falls on the following
            // day, Mon+3.
            Assert.Equal((Mon.AddDays(2).AddHours(22), Mon.AddDays(3).AddHours(6)), (r[1].mindatetimefrom.Value, r[1].maxdatetimeto.Value));
        }

        [Fact]
        public void PersonShiftsFollowTheDutyValidityAndRealOnesTakeTheNightBefore()
        {
            var duty = new personduty { personid = 7, persondutyid = 70, fromdate = Mon.AddDays(1), todate = Mon.AddDays(2), weekschedule = EveryNight(3) };
            var none = new personduty { personid = 8, persondutyid = 80, fromdate = Mon };

            // The duty runs from Mon+1 to Mon+2, so of the four nights in range only the ones
            // starting on those two days count. Person 8 has no week schedule and adds nothing.
            var days = Shifts.PersonShifts(new[] { duty, none }, Mon, Mon.AddDays(4));
            Assert.Equal(new[] { Mon.AddDays(1).AddHours(22), Mon.AddDays(2).AddHours(22) }, days.Select(s => s.mindatetimefrom.Value).OrderBy(d => d));
            Assert.All(days, s => Assert.Equal((7, 70, 3, 8m), (s.personid, s.persondutyid, s.weekscheduleid, s.hours)));

            // For Mon+2 to Mon+3, the real shifts include the night that started at Mon+1 22:00
            // and ended inside the range, plus the night starting at Mon+2 22:00.
            Assert.Equal(2, Shifts.PersonShiftsReal(new[] { duty }, Mon.AddDays(2), Mon.AddDays(3)).Count);
            // From Mon+3 the duty has ended, yet the night running from Mon+2 22:00 into Mon+3 is
            // still returned.
            Assert.Equal(Mon.AddDays(2).AddHours(22), Shifts.PersonShiftsReal(new[] { duty }, Mon.AddDays(3), Mon.AddDays(4)).Single().mindatetimefrom);
        }

        [Fact]
        public void AdvancedScheduleRotatesItsWeeksFromTheReferenceDate()
        {
            var a = Schedule(1, Shift(DayOfWeek.Monday, "06:00", "06:00", "14:00", "14:00"));
            var b = Schedule(2, Shift(DayOfWeek.Monday, "14:00", "14:00", "22:00", "22:00"));
            var adv = new advancedschedule { advancedscheduleid = 5 };
            adv.advancedscheduleweeks.Add(new advancedscheduleweek { position = 2, weekscheduleid = 2, weekschedule = b });
            // The weeks are added in reverse order, so the result shows they are taken by
            // position, not by insertion order.
            adv.advancedscheduleweeks.Add(new advancedscheduleweek { position = 1, weekscheduleid = 1, weekschedule = a });

            // The reference date Mon+7 takes position 1 (schedule a). The weeks starting Mon,
            // Mon+7, Mon+14 and Mon+21 therefore get positions 2, 1, 2, 1, because the week before
            // the reference wraps to the last position.
            var r = Shifts.AdvancedShifts(new[] { adv }, Mon, Mon.AddDays(27), Mon.AddDays(7)).OrderBy(s => s.mindatetimefrom).ToList();

            Assert.Equal(new[] { 2, 1, 2, 1 }, r.Select(s => s.weekscheduleid));
            Assert.All(r, s => Assert.Equal(5, s.advancedscheduleid));
        }

        [Fact]
        public void BlockPresenceGivesVacationDaysAndHolidaysOfPersonsOnDuty()
        {
            var p1 = new person { personid = 1 };
            p1.personduties.Add(new personduty { personid = 1, fromdate = Mon.AddDays(-10) });
            var p2 = new person { personid = 2 };
            p2.personduties.Add(new personduty { personid = 2, fromdate = Mon.AddDays(1) });
            var p3 = new person { personid = 3 };
            p3.personduties.Add(new personduty { personid = 3, fromdate = Mon.AddDays(-10), todate = Mon });
            var vac = new vacation { vacationid = 4, personduty = p1.personduties.Single(), fromdate = Mon, todate = Mon.AddDays(2), activityid = 8 };
            var hol = new holiday { dt = Mon.AddDays(1), activityid = 9 };

            // p1 is on duty throughout and p2 only from Mon+1. p3's duty ends at Mon, before the
            // holiday on Mon+1.
            var r = Presences.BlockPresence(new[] { vac }.AsQueryable(), new[] { hol }.AsQueryable(), new[] { p1, p2, p3 }.AsQueryable(), Mon, Mon.AddDays(3)).ToList();

            // On Mon+1 the holiday replaces p1's vacation day, so that row has no vacationid and
            // carries activity 9. The vacation's todate, Mon+2, is still counted. p2 gets only the
            // holiday, and p3 gets nothing.
            Assert.Equal(new[] { (1, 0, (int?)4, 8), (1, 1, null, 9), (1, 2, 4, 8), (2, 1, null, 9) },
                r.Select(b => (b.personid, (b.dt - Mon).Days, b.vacationid, b.activityid)).OrderBy(b => b.personid).ThenBy(b => b.Item2));
        }

        [Fact]
        public void AuthenticationsOfARangeAreTheEffectiveOnesAndTheirNeighbours()
        {
            var auths = new[]
            {
                Pass(1, Mon.AddHours(7), 1), Pass(2, Mon.AddHours(8), 1), Pass(3, Mon.AddDays(1).AddHours(8), 2),
                Pass(4, Mon.AddDays(1).AddHours(9), 3), Pass(5, Mon.AddDays(1).AddHours(10), 3), Pass(6, Mon.AddDays(2).AddHours(8), null),
                Pass(7, Mon.AddDays(2).AddHours(9), 1), new authentication { authenticationid = 8, requesttime = Mon.AddDays(1), accepted = true }
            };
            // Pass 4 is refused and pass 5 is superseded, so neither counts as effective.
            auths[3].accepted = false;
            auths[4].supersededbywtcid = 1;

            // For Mon+1 to Mon+2, pass 3 is the effective pass inside the range. Pass 2 is the
            // last effective pass before it, and pass 6 is the first after the end. Passes 1 and 7
            // and the person-less pass 8 fall out.
            var r = Presences.InRange(auths.AsQueryable(), Mon.AddDays(1), Mon.AddDays(2));

            Assert.Equal(new[] { 2, 3, 6 }, r.Select(a => a.authenticationid).OrderBy(i => i));
        }

        [Fact]
        public void TheDatabaseFunctionsTranslateToSql()
        {
            using (var ctx = new CsbehereDbContext())
            {
                var ids = new[] { 1, 2 };
                // Each query combines a database function with a filter on a local list, a join or
                // a navigation property. These are the shapes that have to translate.
                var blocks = ctx.computeblockpresence(Mon, Mon.AddDays(30)).Where(b => ids.Contains(b.personid));
                var queries = new IQueryable[]
                {
                    ctx.computeauthentications(Mon, Mon.AddDays(31)).Where(a => ids.Contains(a.personid.Value)).Select(a => new { a.personid, a.createdwtc, a.createdwtc.presauth }),
                    from bp in blocks join vac in ctx.vacations on bp.vacationid equals (int?)vac.vacationid into vac2 from vac in vac2.DefaultIfEmpty() select new { bp, vac, vac.presauth },
                    ctx.effauthentications.Where(a => a.personid == 1 && a.requesttime < Mon).OrderByDescending(a => a.requesttime),
                    ctx.person_allactivities.Where(p => p.personid == 1).Join(ctx.activities, p => p.activityid, a => a.activityid, (p, a) => a),
                };
                // Each query's string form must begin with SELECT, which needs the whole
                // expression to translate to SQL.
                Assert.All(queries, q => Assert.StartsWith("SELECT", q.ToString()));
            }
        }

        [Fact]
        public void OnlyTeamLeadersChangeTheirMembersAndNobodyLoggedInChangesAll()
        {
            var member = new person { personid = 1, team = new team { leaderid = 2 } };
            var leader = new person { personid = 2, team = new team { leaderid = 2 } };

            // A null user id stands for nobody logged in, who may change anyone.
            Assert.True(Rights.CanChange(null, member));
            Assert.True(Rights.CanChange(2, member));
            Assert.False(Rights.CanChange(3, member));
            // Person 2 leads the team but may not change their own record.
            Assert.False(Rights.CanChange(2, leader));
        }

        [Fact]
        public void EditSupersedesWhatThePresenceCoversAndEndsBackWhereThePersonWas()
        {
            var auths = new List<authentication> { Pass(1, Mon.AddHours(8), 10), Pass(2, Mon.AddHours(10.5), 30), Pass(3, Mon.AddHours(16), null) };
            var wtc = new worktimechange { personid = 1, areaid = 20, activityid = 5, startdatetime = Mon.AddHours(10), enddatetime = Mon.AddHours(11), madeat = Mon.AddDays(1) };

            // The span 10:00 to 11:00 covers only pass 2 at 10:30, which is superseded. The new
            // passes enter area 20 at 10:00 and return at 11:00 to area 30, where pass 2 had put
            // the person.
            var created = Presences.Edit(auths, wtc, new List<int>(), 40, "pozn.", false);

            Assert.Equal(new[] { null, wtc, null }, auths.Select(a => a.supersededbywtc));
            // Only the opening pass carries the activity, duty id 40 and note; the closing pass
            // carries none of them.
            Assert.Equal(new[] { (Mon.AddHours(10), (int?)20, (int?)5, (int?)40, "pozn."), (Mon.AddHours(11), 30, null, null, null) },
                created.Select(a => (a.requesttime, a.toareaid, a.activityid, a.persondutyid, a.note)));
            Assert.All(created, a => Assert.Same(wtc, a.createdwtc));

            // The replaced presence is superseded as a whole; an end at an existing pass adds none.
            var wtc2 = new worktimechange { personid = 1, areaid = 20, startdatetime = Mon.AddHours(9), enddatetime = Mon.AddHours(16) };
            Assert.Single(Presences.Edit(auths.Take(1).Concat(created).ToList(), wtc2, new List<int> { 1 }, null, null, true));
            // Pass 1 lies before wtc2's 9:00 start and is superseded all the same.
            Assert.Same(wtc2, auths[0].supersededbywtc);

            // A custom end where the next stay begins keeps that stay.
            var day = new List<authentication> { Pass(1, Mon.AddHours(8), 10), Pass(2, Mon.AddHours(12), 30), Pass(3, Mon.AddHours(16), null) };
            // Only the entry into area 20 at 8:00 is created. No return pass is needed, because
            // the 12:00 pass already starts the next stay.
            Assert.Single(Presences.Edit(day, new worktimechange { areaid = 20, startdatetime = Mon.AddHours(8), enddatetime = Mon.AddHours(12) }, new List<int> { 1 }, null, null, false));
        }

        [Fact]
        public void ChangesOfAnAuthorizedPresenceAreRefused()
        {
            var authorized = new worktimechange { presauthid = 3 };
            var auths = new List<authentication> { Pass(1, Mon.AddHours(8), 10), Pass(2, Mon.AddHours(12), null, authorized) };

            // An open-ended edit from 11:00 reaches the 12:00 pass, which an authorized change
            // made, so the edit is refused.
            Assert.Throws<PresenceAlreadyAuthorizedException>(() => Presences.Edit(auths, new worktimechange { startdatetime = Mon.AddHours(11) }, new List<int>(), null, null, false));
            Assert.Throws<PresenceAlreadyAuthorizedException>(() => Presences.Delete(new[] { auths[1] }, auths[1], new worktimechange()));
            var stay = new List<authentication> { Pass(3, Mon.AddHours(8), 10, authorized), Pass(4, Mon.AddHours(16), null, authorized) };
            // An edit lying wholly inside a stay whose passes are authorized is refused as well.
            Assert.Throws<PresenceAlreadyAuthorizedException>(() => Presences.Edit(stay, new worktimechange { startdatetime = Mon.AddHours(10), enddatetime = Mon.AddHours(11) }, new List<int>(), null, null, false));
            // Refused calls leave every pass unsuperseded, so nothing is changed before the
            // exception is thrown.
            Assert.All(auths, a => Assert.Null(a.supersededbywtc));
        }

        [Fact]
        public void DeleteSupersedesThePresenceWithItsInnerPassesAndLeavesThePersonOut()
        {
            var auths = new List<authentication> { Pass(1, Mon.AddHours(8), 10), Pass(2, Mon.AddHours(9), 10), Pass(3, Mon.AddHours(12), 20) };
            auths[2].activityid = 6;
            var wtc = new worktimechange { personid = 1 };

            // Deleting the presence opened by pass 1 takes pass 2 with it, because pass 2 stays in
            // area 10. It stops at pass 3, which moves to area 20.
            var created = Presences.Delete(auths, auths[0], wtc).Single();

            Assert.Equal(new[] { wtc, wtc, null }, auths.Select(a => a.supersededbywtc));
            Assert.Equal((Mon.AddHours(8), (int?)null), (created.requesttime, created.toareaid));
            // The change records what was deleted: from 8:00 to the next kept pass at 12:00, in
            // area 10.
            Assert.Equal((Mon.AddHours(8), (DateTime?)Mon.AddHours(12), (int?)10), (wtc.startdatetime, wtc.enddatetime, wtc.areaid));

            // Areas of the same default activity make one block.
            var block = new List<authentication> { Pass(4, Mon.AddHours(8), 10), Pass(5, Mon.AddHours(12), 20), Pass(6, Mon.AddHours(16), null) };
            block[0].toarea = new area { activityid = 5 };
            block[1].toarea = new area { activityid = 5 };
            Presences.Delete(block, block[0], new worktimechange());
            // Areas 10 and 20 share default activity 5, so passes 4 and 5 are removed together,
            // while pass 6, which leaves, is kept.
            Assert.Equal(new[] { true, true, false }, block.Select(a => a.supersededbywtc != null));
        }

        [Fact]
        public void AuthorizationWritesOnePresauthForWhatIsNotAuthorizedYetAndMayBeChanged()
        {
            var member = new person { personid = 1, team = new team { leaderid = 2 } };
            var wtc = new worktimechange { person2 = member };
            var own = new worktimechange { person2 = new person { personid = 2, team = member.team } };
            var done = new vacation { presauthid = 4, personduty = new personduty { person = member } };

            // Leader 2 authorizes at Mon. Only the member's change, which is not authorized yet,
            // gets the new presauth.
            var pa = Rights.Authorize(new[] { wtc, own }, new[] { done }, 2, Mon);

            Assert.Equal((2, Mon), (pa.personid.Value, pa.authorizedat));
            Assert.Same(pa, wtc.presauth);
            // The leader's own change stays unauthorized, matching CanChange refusing a leader
            // their own record.
            Assert.Null(own.presauth);
            // The vacation already has presauthid 4 and is left alone.
            Assert.Null(done.presauth);
        }

        [Fact]
        public void RelocationMovesWhoIsInAnAreaByTheFirstMatchingRule()
        {
            var work = new activity { activityid = 5 };
            var everybody = new relocationrule { priority = 2, area = new area { areaid = 100 }, targetactivitymode = RelocationChangeMode.keep };
            var working = new relocationrule { priority = 1, sourceactivitymode = RelocationSourceMode.equal, sourceactivity = work, area = new area { areaid = 200 }, activity = null };
            // Area 10 has default activity 5 and every other area has none, so person 1 counts as
            // working without an activityid of their own.
            authentication At(int personid, int? areaid, int? activityid = null)
                => new authentication { personid = personid, person = new person { personid = personid }, toareaid = areaid, activityid = activityid, toarea = new area { activityid = areaid == 10 ? 5 : (int?)null } };
            var current = new[] { At(1, 10), At(2, 11, 6), At(3, null), At(4, 100, 6) };

            // Rules are tried by ascending priority, whatever their order in the array. Person 1
            // matches working and moves to 200 with no activity. Person 2 falls through to
            // everybody and keeps activity 6. Person 3 is out and person 4 is already in 100, so
            // neither of them moves.
            var moves = Relocation.Moves(new[] { everybody, working }, current, Mon);

            Assert.Equal(new[] { (1, (int?)200, (int?)null), (2, 100, 6) }, moves.Select(m => (m.personid.Value, m.toareaid, m.activityid)));
            Assert.All(moves, m => Assert.Equal(Mon, m.requesttime));
        }
    }
}
