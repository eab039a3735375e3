using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;

namespace MilaLio.Data
{
    public interface IInterval
    {
        DateTime From { get; }
        DateTime To { get; }
    }

    /// <summary>
    /// Invalid: nothing to authorize; AuthByCI: waits for authorization; Authorized: authorized.
    /// </summary>
    public enum AuthState
    {
        Invalid,
        AuthByCI,
        Authorized
    }

    /// <summary>
    /// A pass presence (Presence) or a vacation or holiday day (Vacation, null for a holiday) of
    /// the day view.
    /// </summary>
    public class PersonPresence
    {
        public presence Presence { get; }
        public vacation Vacation { get; }
        public AuthState AuthorizationState { get; }
        public area Area { get; }
        public activity Activity { get; }
        /// <summary>
        /// The whole span; an open presence up to now.
        /// </summary>
        public Interval Interval { get; }
        public bool IsOpen => Presence != null && Presence.to == null;

        public PersonPresence(presence presence, area area)
        {
            Presence = presence;
            Area = area;
            Activity = presence.activity;
            Interval = new Interval(presence.from.Value, presence.to ?? DateTime.Now);
            AuthorizationState = GetWorkTimeChangesToAuthorize().Any() ? AuthState.AuthByCI
                : presence.worktimechanges.Any() ? AuthState.Authorized : AuthState.Invalid;
        }

        public PersonPresence(blockpresence_etc block)
        {
            Vacation = block.vac;
            Activity = block.act;
            Interval = new Interval(block.bp.dt, block.bp.dt.AddDays(1));
            AuthorizationState = block.vac == null ? AuthState.Invalid
                : block.vac.presauthid == null && block.vac.presauth == null ? AuthState.AuthByCI : AuthState.Authorized;
        }

        /// <summary>
        /// Who may change the person's presences may edit it; the person only while it is not
        /// authorized and when allowed to edit their own.
        /// </summary>
        public bool CanBeEditedBy(int? loggedPersonId)
        {
            using (var ctx = new CsbehereDbContext())
                return ctx.CanPersonChangePassPresenceOfOtherPerson(loggedPersonId, Presence.personid)
                    || AuthorizationState != AuthState.Authorized && loggedPersonId == Presence.personid && ctx.persons.Find(loggedPersonId).caneditownpresence;
        }

        public IEnumerable<worktimechange> GetWorkTimeChangesToAuthorize()
            => Presence?.worktimechanges.Where(w => w.presauthid == null && w.presauth == null) ?? Enumerable.Empty<worktimechange>();

        public bool IsPassPresenceAuthorizable() => GetWorkTimeChangesToAuthorize().Any();
    }
}
