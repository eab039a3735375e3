/*
 * Collects the work-time changes and vacations of the given persons that overlap the period and
 * have no authorization, shows them in one list and authorizes them all at once. Load queries both
 * tables, projects them to Row and merges them sorted by person and start. Authorize sends the ids
 * of both kinds, with the logged person, to TestAndAuthorizePresences and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CSBeHereEFModel;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;

namespace Csbehere.Modules.UnauthorizedPresence
{
    public partial class UnauthorizedPresenceV : UserControlBase
    {
        public UnauthorizedPresenceV()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// The work-time changes and vacations of the persons in [from, toplus1) that nobody has
    /// authorized yet, to authorize.
    /// </summary>
    public class UnauthorizedPresenceVM : VMBase, IHasContextButtons
    {
        /// <summary>
        /// A Row carries exactly one of the two ids, telling whether it came from a work-time
        /// change or a vacation.
        /// </summary>
        public class Row
        {
            public string Person { get; set; }
            public DateTime From { get; set; }
            public DateTime? To { get; set; }
            public string Activity { get; set; }
            public int? worktimechangeid { get; set; }
            public int? vacationid { get; set; }
        }

        /// <summary>
        /// toplus1 is an exclusive end: the day after the last day of the period.
        /// </summary>
        private readonly DateTime from, toplus1;
        private readonly int[] personids;
        private List<Row> items;

        public UnauthorizedPresenceVM(DateTime from, DateTime toplus1, IEnumerable<int> personids)
        {
            this.from = from;
            this.toplus1 = toplus1;
            // Copied to an array once, so the queries use a fixed set of ids.
            this.personids = personids.ToArray();
            ContextButtons = new[]
            {
                new ButtonData { Label = Properties.Labels.AutorizovatVse, Command = new RelayCommand(Authorize, () => Items.Any()), Drawing = (Drawing)Application.Current.FindResource("_118_user_checkDrawingGroup") },
                new ButtonData { Label = Properties.Labels.Aktualizovat, Command = new RelayCommand(Load), Drawing = (Drawing)Application.Current.FindResource("DG_Refresh"), Key = System.Windows.Input.Key.F5 }
            };
            Load();
        }

        public string TabTitle => "Neautorizované prezence";
        public IEnumerable<ButtonData> ContextButtons { get; }
        public List<Row> Items { get => items; private set => SetProperty(ref items, value); }

        private void Load()
        {
            using (var ctx = new CsbehereDbContext())
            {
                // Overlap test: a change that starts before toplus1 and has no end or ends on or
                // after from. With from = 1 March and toplus1 = 1 April, a change from 28 February
                // without an end is listed, but one starting 1 April is not. ToList runs the query
                // first, so the projection with ?. runs in memory.
                var wtcs = ctx.worktimechanges.Include(w => w.person2).Include(w => w.activity)
                    .Where(w => personids.Contains(w.personid) && w.presauthid == null && w.startdatetime < toplus1 && (w.enddatetime == null || w.enddatetime >= from)).ToList()
                    .Select(w => new Row { Person = w.person2.lastnamefirstname, From = w.startdatetime, To = w.enddatetime, Activity = w.activity?.name, worktimechangeid = w.worktimechangeid });
                // Vacation days are whole dates with an inclusive todate, so a vacation ending
                // exactly on from still counts.
                var vacs = ctx.vacations.Include(v => v.personduty.person).Include(v => v.activity)
                    .Where(v => personids.Contains(v.personduty.personid) && v.presauthid == null && v.fromdate < toplus1 && v.todate >= from).ToList()
                    .Select(v => new Row { Person = v.personduty.person.lastnamefirstname, From = v.fromdate, To = v.todate, Activity = v.activity?.name, vacationid = v.vacationid });
                // Both lists are merged and ordered by person name, then by start.
                Items = wtcs.Concat(vacs).OrderBy(r => r.Person).ThenBy(r => r.From).ToList();
            }
        }

        private void Authorize()
        {
            // The ids are split by kind; rows without an id of a kind are skipped for that array.
            using (var ctx = new CsbehereDbContext())
                ctx.TestAndAuthorizePresences(Items.Where(r => r.worktimechangeid != null).Select(r => r.worktimechangeid.Value).ToArray(),
                    Items.Where(r => r.vacationid != null).Select(r => r.vacationid.Value).ToArray(), App.LoggedPersonId);
            // Reloads so the list shows what the database still reports as unauthorized.
            Load();
        }
    }
}
