using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;
using System.Windows;
using MilaLio;
using Csbehere.Modules.UnauthorizedPresence;
using Lantavex.UI.Desktop;

namespace Csbehere.Dialogs
{
    static class SelectPersonsAndTestPresence
    {

        /// <summary>
        /// Select and test unauthorized presence
        /// </summary>
        /// <param name="from">Date from</param>
        /// <param name="toplus1">Date to +1</param>
        /// <param name="persons">Selected person ids</param>
        /// <returns>false if cancel</returns>
        public static bool SelectPersons(DateTime from, DateTime toplus1, out int[] persons)
        {
            // Returns false with no test when the user cancels the person selection.
            if (!new SelectPersons().Execute(null, true, false, false, null, out persons)) // user cancelled
                return false; // cancel whole

            List<person> unauthpersons;
            using (var ctx = new CsbehereDbContext())
            {
                // toplus1 is the exclusive end date, one day after the last day shown.
                var pc = new PresenceComputer(ctx, from, toplus1, persons);
                unauthpersons = pc.GetNotAuthPersons();
            }

            if (!unauthpersons.Any())
                return true; // ok

            MessageBoxResult mr = MessageBox.Show("Data uživatelů: \r\n" +
                string.Join(", ", unauthpersons.Select(p=>p.firstnamelastname)) + 
                "\r\nObsahují neautorizované prezence, zobrazit nyní tyto prezence?", "Pozor", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

            switch (mr)
            {
                // Yes opens the unauthorized presence view and still returns false, so the caller
                // stops and the user can fix the data first.
                case MessageBoxResult.Yes:
                    DocumentManager.FindOrCreateDocument_EDC<UnauthorizedPresenceV, UnauthorizedPresenceVM>(() => new UnauthorizedPresenceVM(from, 
                        toplus1, unauthpersons.Select(p=>p.personid))); // just create document, dont care of return
                    return false; // cancel
                // No goes on despite the warning.
                case MessageBoxResult.No:
                    return true; // ok
                case MessageBoxResult.Cancel:
                    return false; // cancel
                default:
                    throw new InvalidOperationException("unexpected modal result");
            }
        }

        /// <summary>
        /// SelectPersonDuties
        /// </summary>
        /// <param name="ctx">Thread DB context</param>
        /// <param name="from">Date from</param>
        /// <param name="toplus1">Date to +1</param>
        /// <param name="personduties">All valid person duties for printed presence, sorted by lastname, firstname</param>
        /// <returns>false if cancel</returns>
        public static bool SelectPersonDuties(CsbehereDbContext ctx, DateTime from, DateTime toplus1, out IEnumerable<personduty> personduties)
        {
            // Lists the duties that overlap the range: begin before toplus1 and end on or after
            // from, or have no end. Example: from 1st to toplus1 11th includes a duty from the
            // 10th to the 20th.
            int[] personids;
            if (SelectPersons(from, toplus1, out personids))
            {
                personduties = ctx.personduties.
                    Where(pd => personids.Contains(pd.personid) && pd.fromdate < toplus1 && (pd.todate == null || pd.todate.Value >= from)).
                    OrderBy(pd => pd.person.lastname).ThenBy(pd => pd.person.firstname).ToList();
                return true;
            }
            else
            {
                personduties = null; // cancel
                return false;
            }
        }
    }
}
