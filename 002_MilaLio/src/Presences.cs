using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;
using MilaLio.Data;

namespace MilaLio
{
    /// <summary>
    /// One pass or manual entry, resolved against the loaded persons, duties and activities.
    /// </summary>
    public class authforpresence
    {
        public int authenticationid { get; set; }
        public int personid { get; set; }
        public DateTime requesttime { get; set; }
        public int? toareaid { get; set; }
        public personduty personduty { get; set; }
        public activity activity { get; set; }
        public string note { get; set; }
        public worktimechange createdwtc { get; set; }
        public int authtype { get; set; }
        public int? authentdeviceid { get; set; }
    }

    /// <summary>
    /// A stay of a person in an area. A null to is still open; a piece cut off by a transformer
    /// has no startauthentication.
    /// </summary>
    public class presence
    {
        public int personid { get; set; }
        public authforpresence startauthentication { get; set; }
        /// <summary>
        /// The start authentications of the stays joined into this block; null when none.
        /// </summary>
        public List<int> innerauthenticationids { get; set; }
        public personduty personduty { get; set; }
        public int? persondutyid => personduty?.persondutyid;
        public int? areaid { get; set; }
        public activity activity { get; set; }
        public DateTime? from { get; set; }
        public DateTime? to { get; set; }
        /// <summary>
        /// The area entered by the authentication that ended the stay.
        /// </summary>
        public int? nextareaid { get; set; }
        /// <summary>
        /// The work-time changes that wrote the authentications starting, ending or inside the
        /// stay.
        /// </summary>
        public List<worktimechange> worktimechanges { get; set; } = new List<worktimechange>();

        public presence()
        {
        }

        protected presence(presence p)
        {
            personid = p.personid;
            startauthentication = p.startauthentication;
            innerauthenticationids = p.innerauthenticationids;
            personduty = p.personduty;
            areaid = p.areaid;
            activity = p.activity;
            from = p.from;
            to = p.to;
            nextareaid = p.nextareaid;
            worktimechanges = p.worktimechanges;
        }

        /// <summary>
        /// dt lies strictly inside the stay; a null bound is unbounded.
        /// </summary>
        public bool IsReallyInInterval(DateTime dt) => (from == null || from < dt) && (to == null || dt < to);

        /// <summary>
        /// The part before dt, ending at a cut rather than at an authentication, and the computed
        /// part from dt on.
        /// </summary>
        public (presence, presence) Divide(DateTime dt)
            => (new presence(this) { to = dt, nextareaid = null }, new presence(this) { from = dt, startauthentication = null });
    }

    /// <summary>
    /// A block with its rounded times; rounding may turn a short block's times round.
    /// </summary>
    public class roundedpresence : presence
    {
        public roundedpresence(presence p) : base(p)
        {
        }

        public DateTime? roundedfrom { get; set; }
        public DateTime? roundedto { get; set; }
        public PresenceMode presencemode { get; set; }
    }

    public class roundedpresenceandpauses
    {
        public readonly roundedpresence rp;
        /// <summary>
        /// The parts of the block outside the person's shifts.
        /// </summary>
        public readonly List<PositiveInterval> pauses;

        public roundedpresenceandpauses(roundedpresence rp, List<PositiveInterval> pauses)
        {
            this.rp = rp;
            this.pauses = pauses;
        }
    }

    public class simplefromtoactivity
    {
        public simplefromtoactivity(DateTime from, DateTime to, activity activity)
        {
            From = from;
            To = to;
            Activity = activity;
        }

        public DateTime From { get; }
        public DateTime To { get; }
        public activity Activity { get; }
    }

    /// <summary>
    /// A day of a vacation (vac) or a public holiday (vac null) with its activity.
    /// </summary>
    public class blockpresence_etc
    {
        public computeblockpresence_Result bp { get; set; }
        public vacation vac { get; set; }
        public activity act { get; set; }
    }
}
