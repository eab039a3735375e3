/*
 * Represents a day-view presence entry that is backed by a vacation record, or by no record at
 * all. Editing, deleting and authorizing each reload the vacation by id into a new
 * CsbehereDbContext, apply the change there, and then invoke VacationAddedOrChanged so the owner
 * can refresh. Entries without a Vacation only show a message when edited or deleted, and
 * hasRights reports false for them. Ending such an entry is never possible.
 */
using System;
using System.Linq;
using System.Windows;
using Lantavex.Base;
using Lantavex.UI.Generic;
using Csbehere.Modules.Vacations;
using CSBeHereEFModel;
using MilaLio.Data;

namespace Csbehere.Data.Other
{
    public class PersonDayBlockPresence : PersonDayPresence
    {
        /// <summary>
        /// Created on the first read of EndPresence and reused after that.
        /// </summary>
        private RelayCommand<object> _endPresence;

        /// <summary>
        /// The person is found through the duty that the vacation belongs to, not through the
        /// presence itself.
        /// </summary>
        protected override int _personID => PersonPresence.Vacation.personduty.personid.NotNullFK();
        /// <summary>
        /// The can-execute check always returns false and the action does nothing, so ending a
        /// block presence is never offered.
        /// </summary>
        public override RelayCommand<object> EndPresence => _endPresence ?? (_endPresence = new RelayCommand<object>(o => { }, o => false));

        public PersonDayBlockPresence(Interval day) : base(day)
        {
        }

        /// <summary>
        /// Invoked after a successful edit, delete or authorization. When it is null, nothing is
        /// notified.
        /// </summary>
        public WeakAction VacationAddedOrChanged { get; set; }

        public override void showEditDialog()
        {
            // An entry with no vacation cannot be edited on its own, so the method shows a message
            // and stops.
            if (PersonPresence.Vacation == null)
            {
                MessageBox.Show("Svátek není možné individuálně upravovat.");
                return;
            }

            var conn = new CsbehereDbContext();
            // The vacation is reloaded by id, and VacationVM works on that same context, so its
            // changes are saved through it and not through the object held by PersonPresence.
            var vacationVm = new VacationVM(conn.vacations.Single(v => v.vacationid == PersonPresence.Vacation.vacationid), conn);
            if (vacationVm.ShowEditDialog())
            {
                // The callback fires only when the dialog is confirmed and
                // SaveChangesAndCheckOverlap returns true.
                if (vacationVm.SaveChangesAndCheckOverlap())
                {
                    VacationAddedOrChanged?.Invoke();
                }
            }
        }

        protected override void DeleteThisPresence()
        {
            if (PersonPresence?.Vacation == null)
            {
                MessageBox.Show("Svátek není možné individuálně smazat.");
                return;
            }
            using (var con = new CsbehereDbContext())
            {
                var vac = con.vacations.Single(v => v.vacationid == PersonPresence.Vacation.vacationid);
                // A user who may change other people's block presences skips both inner checks.
                // Anyone else may delete only their own vacation, and only while presauthid is
                // still null.
                if (!con.CanPersonChangeBlockPresenceOfOtherPerson(App.LoggedPersonId, vac.personduty.personid.NotNullFK()))
                {
                    if (App.LoggedPersonId != vac.personduty.personid)
                    {
                        MessageBox.Show("Nemáte oprávnění k úpravám blokových aktivit.");
                        return;
                    }
                    if (vac.presauthid != null)
                    {
                        MessageBox.Show("Tato prezence již byla autorizována, nemůže být už smazána.");
                        return;
                    }
                }
                // RemoveVacation is given the logged-in person. The callback runs only after
                // SaveChanges has committed the removal.
                con.RemoveVacation(vac, App.LoggedPersonId);
                con.SaveChanges();

                VacationAddedOrChanged?.Invoke();
            }
        }

        protected override bool hasRights()
        {
            // False for entries with no vacation, and also when PersonPresence itself is null.
            return PersonPresence?.Vacation != null;
        }

        protected override void authorize()
        {
            // Unlike edit and delete, a missing vacation here throws instead of showing a message.
            if (PersonPresence?.Vacation == null)
                throw new ApplicationException("Nothing to authorize!");
            using (var con = new CsbehereDbContext())
            {
                if (!con.CanPersonChangeBlockPresenceOfOtherPerson(App.LoggedPersonId, PersonPresence.Vacation.personduty.personid.NotNullFK()))
                {
                    MessageBox.Show("Nemáte oprávnění pro autorizaci prezence.");
                    return;
                }

                // No work-time change ids are passed, only this one vacation id, with the
                // logged-in person.
                con.TestAndAuthorizePresences(Array.Empty<int>(), new []{PersonPresence.Vacation.vacationid}, App.LoggedPersonId);

                VacationAddedOrChanged?.Invoke();
            }
        }

        /// <summary>
        /// Requires both a vacation and the AuthByCI state.
        /// </summary>
        public override bool IsAuthorizable => PersonPresence.Vacation != null && PersonPresence.AuthorizationState == AuthState.AuthByCI;
    }
}
