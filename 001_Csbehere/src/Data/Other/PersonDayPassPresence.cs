/*
 * Represents a day-view entry backed by a pass presence. Both editing and ending it go through
 * InternalShowEditDialog; ending passes fillEnd true and is enabled only while the presence is
 * right-open. Deletion calls deletepresence with the start authentication id, and authorization
 * sends the ids of the work-time changes still to be authorized. Each successful change invokes
 * PassPresenceAddedOrChanged, and an already-authorized conflict becomes a message instead of an
 * error.
 */
using System;
using System.Linq;
using System.Windows;
using Lantavex.Base;
using Lantavex.UI.Generic;
using Csbehere.Modules.MonthOverview;
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.Modules;

namespace Csbehere.Data.Other
{
    public class PersonDayPassPresence : PersonDayPresence
    {
        /// <summary>
        /// Created on the first read of EndPresence and cached.
        /// </summary>
        private RelayCommand<object> _endPresence;

        public PersonDayPassPresence(Interval day) : base(day)
        {
        }

        /// <summary>
        /// Ending reuses the edit dialog with the end field filled. The command is enabled only
        /// while IsRightOpen.
        /// </summary>
        public override RelayCommand<object> EndPresence => _endPresence ?? (_endPresence = new RelayCommand<object>(o =>
        {
            InternalShowEditDialog(true);
        }, o => IsRightOpen));

        /// <summary>
        /// Invoked after a successful save, delete or authorization.
        /// </summary>
        public WeakAction PassPresenceAddedOrChanged { get; set; }

        private void InternalShowEditDialog(bool fillEnd)
        {
            var dialog = new EditPresenceDialog();
            
            // For an open presence, the shared interval's end is set to the current time before
            // the view model is built. This change stays even if the dialog is later cancelled.
            if (PersonPresence.IsOpen)
                PersonPresence.Interval.To = DateTime.Now;
            
            var dialogVm = new EditPresenceDialogVM(PersonPresence, fillEnd);
            dialog.DataContext = dialogVm;
            
            // When CanEdit is false, no dialog is shown, only a message.
            if (dialogVm.CanEdit)
            {
                if (dialog.ShowDialog() == true)
                {
                    try
                    {
                        // If Save reports an already-authorized presence, a message is shown and
                        // the callback is skipped.
                        dialogVm.Save();
                    }
                    catch (PresenceAlreadyAuthorizedException)
                    {
                        MessageBox.Show("Požadovaná úprava by pozměnila už autorizovanou prezenci.",
                                        "Úprava zamítnuta");
                        return;
                    }
                    PassPresenceAddedOrChanged?.Invoke();
                }
            }
            else
            {
                MessageBox.Show("Chybí oprávnění k úpravě prezence.");
            }
        }

        public override void showEditDialog()
        {
            InternalShowEditDialog(false);
        }

        protected override void DeleteThisPresence()
        {
            // A presence without a start authentication is computed. It is rejected first, before
            // any permission check.
            if (PersonPresence.Presence.startauthentication == null)
            {
                MessageBox.Show("Vybraná prezence je vypočtená, nelze ji tedy smazat.");
                return;
            }
            if (!PersonPresence.CanBeEditedBy(App.LoggedPersonId))
            {
                MessageBox.Show("Chybí oprávnění ke smazání prezence.");
                return;
            }
            
            using (var con = new CsbehereDbContext())
            {
                try
                {
                    // Deletion is keyed by the start authentication id and recorded as
                    // WorkTimeChangeType.Deleted for the logged-in person.
                    con.deletepresence(App.LoggedPersonId, PersonPresence.Presence.startauthentication.authenticationid, WorkTimeChangeType.Deleted);
                }
                catch (Exception e)
                {
                    // Only exceptions that this check recognizes become a message. Any other
                    // exception is rethrown with its original stack.
                    if (PresenceAlreadyAuthorizedException.IsExceptionAlreadyAuthorizedException(e))
                    {
                        MessageBox.Show("Požadovaná úprava by pozměnila už autorizovanou prezenci.",
                                        "Úprava zamítnuta");
                        return;
                    }
                    throw;
                }
            }

            // Reached only when the delete succeeds, after the context has been disposed.
            PassPresenceAddedOrChanged?.Invoke();
        }

        /// <summary>
        /// Always true. Permissions are checked when each action runs, through CanEdit,
        /// CanBeEditedBy and CanPersonChangePassPresenceOfOtherPerson.
        /// </summary>
        protected override bool hasRights()
        {
            return true;
        }

        protected override void authorize()
        {
            using (var con = new CsbehereDbContext())
            {
                // Permission is checked against the presence's own person id, through _personID.
                if (!con.CanPersonChangePassPresenceOfOtherPerson(App.LoggedPersonId, _personID))
                {
                    MessageBox.Show("Nemáte oprávnění pro autorizaci prezence.");
                    return;
                }

                // Only work-time change ids are sent, with an empty vacation list, which is the
                // reverse of the block-presence case.
                con.TestAndAuthorizePresences(PersonPresence.GetWorkTimeChangesToAuthorize().Select(wtc => wtc.worktimechangeid).ToArray(), Array.Empty<int>(), App.LoggedPersonId);
            }

            PassPresenceAddedOrChanged?.Invoke();
        }

        public override bool IsAuthorizable => PersonPresence.IsPassPresenceAuthorizable();
        protected override int _personID => PersonPresence.Presence.personid;
    }
}
