using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CSBeHereEFModel
{
    public partial class CsbehereDbContext
    {
        public bool CanPersonChangePassPresenceOfOtherPerson(int? person, int otherperson) => Rights.CanChange(person, persons.Find(otherperson));

        public bool CanPersonChangeBlockPresenceOfOtherPerson(int? person, int otherperson) => Rights.CanChange(person, persons.Find(otherperson));

        public IEnumerable<GetPersonsWithChangablePassPresence_Result> GetPersonsWithChangablePassPresence(int personid)
            => persons.Include(p => p.team).ToList().Where(p => Rights.CanChange(personid, p))
                .Select(p => new GetPersonsWithChangablePassPresence_Result { relatedpersonid = p.personid }).ToList();

        public void TestAndAuthorizePresences(int[] worktimechangeids, int[] vacationids, int? authorizerpersonid)
        {
            var wtcs = worktimechanges.Include(w => w.person2.team).Where(w => worktimechangeids.Contains(w.worktimechangeid)).ToList();
            var vacs = vacations.Include(v => v.personduty.person.team).Where(v => vacationids.Contains(v.vacationid)).ToList();
            Rights.Authorize(wtcs, vacs, authorizerpersonid, DateTime.Now);
            SaveChanges();
        }

        /// <summary>
        /// Removes the vacation; the caller saves. Who removed it is not kept.
        /// </summary>
        public void RemoveVacation(vacation vac, int? loggedpersonid) => vacations.Remove(vac);
    }

    public static class Rights
    {
        /// <summary>
        /// Nobody logged in (null) may change everything; a person may change and authorize the
        /// presences and vacations of the members of the teams they lead, but not their own.
        /// </summary>
        public static bool CanChange(int? person, person other) => person == null || other.personid != person && other.team?.leaderid == person;

        /// <summary>
        /// One presauth of the authorizer for every change and vacation not yet authorized whose
        /// person the authorizer may change; the others stay as they are.
        /// </summary>
        public static presauth Authorize(IEnumerable<worktimechange> wtcs, IEnumerable<vacation> vacations, int? authorizer, DateTime now)
        {
            var pa = new presauth { personid = authorizer, authorizedat = now };
            foreach (var w in wtcs.Where(w => w.presauthid == null && CanChange(authorizer, w.person2)))
                w.presauth = pa;
            foreach (var v in vacations.Where(v => v.presauthid == null && CanChange(authorizer, v.personduty.person)))
                v.presauth = pa;
            return pa;
        }
    }
}
