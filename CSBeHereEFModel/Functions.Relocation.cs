using System;
using System.Collections.Generic;
using System.Linq;

namespace CSBeHereEFModel
{
    public partial class CsbehereDbContext
    {
        /// <summary>
        /// The passes the relocation rule (null: every rule) would write at time (null: now) for
        /// the person (null: everybody).
        /// </summary>
        public List<authentication> relocationruleresult(int? personid, DateTime? time, int? relocationruleid)
        {
            var at = time ?? DateTime.Now;
            var current = Presences.Effective(authentications).Where(a => a.requesttime <= at && (personid == null || a.personid == personid))
                .GroupBy(a => a.personid).Select(g => g.OrderByDescending(a => a.requesttime).ThenByDescending(a => a.dbwritetime).FirstOrDefault()).ToList();
            var rules = relocationrules.Where(r => relocationruleid == null || r.relocationruleid == relocationruleid).ToList();
            return Relocation.Moves(rules, current, at);
        }

        /// <summary>
        /// Writes the passes of relocationruleresult; returns how many people moved.
        /// </summary>
        public int applyrelocationrules(int? personid, DateTime? time, int? relocationruleid)
        {
            var moves = relocationruleresult(personid, time, relocationruleid);
            authentications.AddRange(moves);
            SaveChanges();
            return moves.Count;
        }
    }

    public static class Relocation
    {
        /// <summary>
        /// current: each person's last pass. Who is in an area goes to the target of the first rule
        /// by priority whose sources match (the stay's activity: the pass's, else the area's);
        /// nobody moves to where they are.
        /// </summary>
        public static List<authentication> Moves(IEnumerable<relocationrule> rules, IEnumerable<authentication> current, DateTime time)
        {
            var moves = new List<authentication>();
            foreach (var a in current.Where(c => c.toareaid != null))
            {
                var rule = rules.OrderBy(r => r.priority).FirstOrDefault(r => Matches(r, a));
                if (rule == null)
                    continue;
                var areaid = rule.targetareamode == RelocationChangeMode.set ? rule.area?.areaid : a.toareaid;
                var activityid = rule.targetactivitymode == RelocationChangeMode.set ? rule.activity?.activityid : a.activityid;
                if (areaid != a.toareaid || activityid != a.activityid)
                    moves.Add(new authentication { personid = a.personid, person = a.person, toareaid = areaid, activityid = activityid, persondutyid = a.persondutyid, requesttime = time, dbwritetime = time, accepted = true });
            }
            return moves;
        }

        private static bool Matches(relocationrule r, authentication a)
            => (r.sourceareamode == RelocationSourceMode.any || r.sourcearea?.areaid == a.toareaid)
                && (r.sourceactivitymode == RelocationSourceMode.any || r.sourceactivity?.activityid == Presences.ActivityOf(a))
                && (r.teammode == RelocationSourceMode.any || r.team?.teamid == a.person.teamid);
    }
}
