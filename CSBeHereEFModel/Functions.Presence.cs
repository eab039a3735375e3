using System;
using System.Collections.Generic;
using System.Linq;

namespace CSBeHereEFModel
{
    public partial class CsbehereDbContext
    {
        /// <summary>
        /// The authentications that build the presences of [from, end).
        /// </summary>
        public IQueryable<authentication> computeauthentications(DateTime from, DateTime end)
            => Presences.InRange(authentications, from, end);

        public IQueryable<effauthentication> effauthentications
            => Presences.Effective(authentications).Select(a => new effauthentication { authenticationid = a.authenticationid, personid = a.personid.Value, requesttime = a.requesttime });

        /// <summary>
        /// Vacations and public holidays per person and day, from..lastday both included.
        /// </summary>
        public IQueryable<computeblockpresence_Result> computeblockpresence(DateTime from, DateTime lastday)
            => Presences.BlockPresence(vacations, holidays, persons, from, lastday);

        /// <summary>
        /// The default activities of the areas the person may enter (see person.allareas).
        /// </summary>
        public IQueryable<person_allactivity> person_allactivities
            => (from p in persons
                from r in p.roles
                from rc in Set<rolecontroller>()
                where rc.roleid == r.roleid && rc.canOpenDoor
                from d in rc.controller.authentdevices
                where d.area.activityid != null
                select new person_allactivity { personid = p.personid, activityid = d.area.activityid.Value }).Distinct();

        /// <summary>
        /// Writes a presence of the person in the area with the activity. Its start is right at the
        /// authentication authafterid, now, or timeafter; its end at the authentication
        /// authbeforeid, now, timebefore, or none (open). When it replaces a presence, that one's
        /// start and inner authentications are given.
        /// </summary>
        public void editpresence(int? loggedpersonid, int personid, int? persondutyid, int areaid, int activityid, int? authafterid, bool authafternow, DateTime? timeafter, int? authbeforeid, bool authbeforenow, DateTime? timebefore, short wtctype, int? originalstartauthenticationid, string innerauthenticationids, string note)
        {
            var now = DateTime.Now;
            var replaced = (innerauthenticationids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            if (originalstartauthenticationid != null)
                replaced.Add(originalstartauthenticationid.Value);
            var eff = Presences.Effective(authentications).Where(a => a.personid == personid);
            var start = authafterid != null ? eff.Single(a => a.authenticationid == authafterid).requesttime : authafternow ? now : timeafter.Value;
            var end = authbeforeid != null ? eff.Single(a => a.authenticationid == authbeforeid).requesttime : authbeforenow ? now : timebefore;
            var before = eff.Where(a => a.requesttime < start).Max(a => (DateTime?)a.requesttime);
            var auths = (before == null ? eff : eff.Where(a => a.requesttime >= before || replaced.Contains(a.authenticationid))).ToList();

            var wtc = new worktimechange { madeat = now, madebypersonid = loggedpersonid, personid = personid, areaid = areaid, activityid = activityid, startdatetime = start, enddatetime = end, wtctype = (WorkTimeChangeType)wtctype };
            authentications.AddRange(Presences.Edit(auths, wtc, replaced, persondutyid, note, authbeforeid != null));
            SaveChanges();
        }

        public void deletepresence(int? loggedpersonid, int startauthenticationid, WorkTimeChangeType type)
        {
            var start = Presences.Effective(authentications).Single(a => a.authenticationid == startauthenticationid);
            var later = Presences.Effective(authentications).Where(a => a.personid == start.personid && a.requesttime >= start.requesttime).ToList();
            var wtc = new worktimechange { madeat = DateTime.Now, madebypersonid = loggedpersonid, personid = start.personid.Value, wtctype = type };
            authentications.AddRange(Presences.Delete(later, start, wtc));
            SaveChanges();
        }
    }

    /// <summary>
    /// The change would touch a presence whose work-time change is authorized.
    /// </summary>
    public class PresenceAlreadyAuthorizedException : Exception
    {
        public PresenceAlreadyAuthorizedException(string message, Exception inner) : base(message, inner)
        {
        }

        public static bool IsExceptionAlreadyAuthorizedException(Exception e) => e is PresenceAlreadyAuthorizedException;
    }

    /// <summary>
    /// The rules of authentications and presences, over any queryable: the context's sets or
    /// plain lists.
    /// </summary>
    public static class Presences
    {
        /// <summary>
        /// The activity of the stay the authentication begins: its own, else its area's default.
        /// </summary>
        public static int? ActivityOf(authentication a) => a.activityid ?? a.toarea?.activityid;

        /// <summary>
        /// Accepted authentications of known persons that no work-time change superseded.
        /// </summary>
        public static IQueryable<authentication> Effective(IQueryable<authentication> auths)
            => auths.Where(a => a.accepted && a.supersededbywtcid == null && a.personid != null);

        /// <summary>
        /// The effective authentications in [from, end), and each person's last one before from and
        /// first one from end on, so that the presences over the bounds are whole.
        /// </summary>
        public static IQueryable<authentication> InRange(IQueryable<authentication> auths, DateTime from, DateTime end)
        {
            var eff = Effective(auths);
            return eff.Where(a => (a.requesttime >= from && a.requesttime < end)
                || a.requesttime == eff.Where(b => b.personid == a.personid && b.requesttime < from).Max(b => (DateTime?)b.requesttime)
                || a.requesttime == eff.Where(b => b.personid == a.personid && b.requesttime >= end).Min(b => (DateTime?)b.requesttime));
        }

        /// <summary>
        /// A row per day of each vacation, and per public holiday for each person with a duty valid
        /// that day (vacationid null). A vacation day on a holiday gives only the holiday.
        /// </summary>
        public static IQueryable<computeblockpresence_Result> BlockPresence(IQueryable<vacation> vacations, IQueryable<holiday> holidays, IQueryable<person> persons, DateTime from, DateTime lastday)
        {
            var days = Shifts.Days(from, lastday).ToList();
            var hols = holidays.Where(h => h.dt >= from && h.dt <= lastday);
            return (from v in vacations
                    from d in days
                    where v.fromdate <= d && d <= v.todate && !hols.Any(h => h.dt == d)
                    select new computeblockpresence_Result { personid = v.personduty.personid, dt = d, vacationid = (int?)v.vacationid, activityid = v.activityid })
                .Concat(from h in hols
                        from p in persons
                        where p.personduties.Any(pd => pd.fromdate <= h.dt && (pd.todate == null || pd.todate >= h.dt))
                        select new computeblockpresence_Result { personid = p.personid, dt = h.dt, vacationid = null, activityid = h.activityid });
        }

        /// <summary>
        /// Writes the presence of wtc (its area and activity from startdatetime to enddatetime, open
        /// when null) over auths, the person's effective authentications. The replaced ones and
        /// every one within the presence are superseded by wtc; a stay that the start falls into is
        /// changed too. New: a start pass and, unless an effective pass stands at the end, an end
        /// pass back to where the last remaining pass before the end put the person. Returns the
        /// new passes.
        /// </summary>
        public static List<authentication> Edit(IEnumerable<authentication> auths, worktimechange wtc, ICollection<int> replaced, int? persondutyid, string note, bool endsatpass)
        {
            var start = wtc.startdatetime;
            var end = wtc.enddatetime;
            var list = auths.OrderBy(a => a.requesttime).ThenBy(a => a.dbwritetime).ToList();
            var before = list.LastOrDefault(a => a.requesttime < start);
            var cut = before?.toareaid != null && list.All(a => a.requesttime != start) ? before : null;
            Supersede(list.Where(a => replaced.Contains(a.authenticationid) || a.requesttime >= start && (end == null || a.requesttime < end)), wtc, cut);

            var created = new List<authentication> { Pass(wtc, start, wtc.areaid, wtc.activityid, persondutyid, note) };
            if (end != null && !endsatpass && !list.Any(a => a.requesttime == end && a.supersededbywtc == null))
            {
                var back = list.LastOrDefault(a => a.requesttime < end && !replaced.Contains(a.authenticationid));
                created.Add(Pass(wtc, end.Value, back?.toareaid, back?.activityid, back?.persondutyid, null));
            }
            return created;
        }

        /// <summary>
        /// The presence that start begins is the block of the following stays of the same activity
        /// (the pass's, else its area's) and duty; start and the inner passes are superseded by
        /// wtc, and a new pass at the start puts the person out of every area. auths: the person's
        /// effective authentications from start on.
        /// </summary>
        public static List<authentication> Delete(IEnumerable<authentication> auths, authentication start, worktimechange wtc)
        {
            var later = auths.Where(a => a != start && a.requesttime >= start.requesttime).OrderBy(a => a.requesttime).ThenBy(a => a.dbwritetime).ToList();
            var inner = later.TakeWhile(a => a.toareaid != null && ActivityOf(a) == ActivityOf(start) && a.persondutyid == start.persondutyid).ToList();
            wtc.startdatetime = start.requesttime;
            wtc.enddatetime = later.Skip(inner.Count).FirstOrDefault()?.requesttime;
            wtc.areaid = start.toareaid;
            wtc.activityid = start.activityid;
            Supersede(inner.Prepend(start), wtc);
            return new List<authentication> { Pass(wtc, start.requesttime, null, null, null, null) };
        }

        private static void Supersede(IEnumerable<authentication> auths, worktimechange wtc, authentication cut = null)
        {
            var list = auths.ToList();
            if (list.Append(cut).Any(a => a?.createdwtc?.presauthid != null))
                throw new PresenceAlreadyAuthorizedException("Požadovaná úprava by pozměnila už autorizovanou prezenci.", null);
            foreach (var a in list)
                a.supersededbywtc = wtc;
        }

        private static authentication Pass(worktimechange wtc, DateTime time, int? areaid, int? activityid, int? persondutyid, string note)
            => new authentication { personid = wtc.personid, requesttime = time, dbwritetime = wtc.madeat, accepted = true, toareaid = areaid, activityid = activityid, persondutyid = persondutyid, note = note, createdwtc = wtc };
    }
}
