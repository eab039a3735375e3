/*
 * View-model base for a dialog that edits an existing presence or creates a new one for a person.
 * A constructor records who edits whom, then calls initContextData, which loads the neighbouring
 * authentications, the areas, activities and duties the editor may choose, and any preselection.
 * Only after that does it set the begin and end modes, since Nearest mode reads the loaded
 * neighbours. Property setters refresh CanConfirm and ErrorMessage through NotifyErrorsChanged,
 * and Save turns the chosen modes into the parameters of the editpresence database call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantavex.Base;
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.Utils;
using Lantavex;
using System.Data.Entity.Core;

namespace MilaLio.Modules
{
    public abstract class EditPresenceDialogAbs : VMBase
    {
        protected System.DateTime _otherBeginning;
        public System.DateTime OtherBeginning
        {
            get => _otherBeginning;
            // Validation reads OtherBeginning only in Custom begin mode, so error state is
            // refreshed only then; OtherEnd below follows the same rule.
            set
            {
                if (SetProperty(ref _otherBeginning, value))
                    if (PresenceBegining == ValueType.Custom)
                        NotifyErrorsChanged();
            }
        }
        protected System.DateTime _otherEnd;
        public System.DateTime OtherEnd
        {
            get => _otherEnd;
            set
            {
                if (SetProperty(ref _otherEnd, value))
                    if (PresenceEnd == ValueType.Custom)
                        NotifyErrorsChanged();
            }
        }

        private IEnumerable<activity> _activities;
        public IEnumerable<activity> AvialableActivities { get => _activities; private set => SetProperty(ref _activities, value); }
        private IEnumerable<area> _areas;
        public IEnumerable<area> AvailableAreas { get => _areas; private set => SetProperty(ref _areas, value); }
        private IEnumerable<personduty> _personduties;
        public IEnumerable<personduty> PersonDuties { get => _personduties; set => SetProperty(ref _personduties, value); }
        public personduty PersonDuty { get; set; }
        protected area _area;
        public area Area
        {
            get { return _area; }
            set
            {
                if (SetProperty(ref _area, value))
                {
                    NotifyErrorsChanged();
                }
            }
        }
        /// <summary>
        /// Both lists are emptied by initContextData when the editor has no rights or a preselected
        /// item is not allowed, which makes this false and blocks confirmation.
        /// </summary>
        public bool CanEdit => AvailableAreas.Any() && AvialableActivities.Any();
        protected activity _activity;
        public activity Activity
        {
            get { return _activity; }
            set
            {
                if (SetProperty(ref _activity, value))
                {
                    NotifyErrorsChanged();
                }
            }
        }
        /// <summary>
        /// Id of the person doing the edit; _personid is the person whose presence is edited.
        /// </summary>
        protected int? _loggedpersonid;
        protected int _personid;
        private readonly WorkTimeChangeType _wtctype;
        private readonly authforpresence _originalstartauth;
        /// <summary>
        /// Comma-joined ids of authentications inside the edited presence, or an empty string for a
        /// new presence.
        /// </summary>
        private readonly string _innerauthenticationids;
        protected ValueType _presenceBegining;
        public ValueType PresenceBegining
        {
            get { return _presenceBegining; }
            set
            {
                if (SetProperty(ref _presenceBegining, value))
                {
                    NotifyErrorsChanged();
                }
            }
        }
        protected ValueType _presenceEnd;
        public ValueType PresenceEnd
        {
            get { return _presenceEnd; }
            set
            {
                if (SetProperty(ref _presenceEnd, value))
                {
                    NotifyErrorsChanged();
                }
            }
        }
        protected string _note;
        public string Note { get => _note; set => SetProperty(ref _note, value); }
        public bool CanEditNote { get; }
        public effauthentication PreviousAuthentication { get; private set; }
        public effauthentication NextAuthentication { get; private set; }
        public bool IsCompact { get; }

        /// <summary>
        /// Yields one message per failed check, so an empty sequence means the dialog may be
        /// confirmed.
        /// </summary>
        private IEnumerable<string> GetErrors()
        {
            if (!CanEdit)
                yield return "Není k dispozici žádná vhodná aktivia nebo oblast";
            if (Activity == null)
                yield return "Pole Aktivita je povinné";
            if (Area == null)
                yield return "Pole Oblast je povinné";
            if (!AreIntervalsValid())
                yield return "Nelze vložit prezenci nulové délky";
        }
        protected void NotifyErrorsChanged()
        {
            RaisePropertyChanged(nameof(CanConfirm));
            RaisePropertyChanged(nameof(ErrorMessage));
        }
        public string ErrorMessage => string.Join(Environment.NewLine, GetErrors());
        public bool CanConfirm => !GetErrors().Any();

        public void Save()
        {
            if (Area == null)
                throw new InvalidOperationException("Saving without area");
            if (Activity == null)
                throw new InvalidOperationException("Saving without activity");

            // For each end exactly one of three parameters is set: the neighbouring authentication
            // id for Nearest, a flag for Now, or a time for Custom; UnsetValue leaves all three
            // null or false, which is how an open presence is kept open.
            int? authafterid = _presenceBegining == ValueType.Nearest ? PreviousAuthentication.authenticationid : (int?)null;
            bool authafternow = _presenceBegining == ValueType.Now;
            DateTime? timeafter = _presenceBegining == ValueType.Custom ? OtherBeginning : (DateTime?)null;
            int? authbeforeid = _presenceEnd == ValueType.Nearest ? NextAuthentication.authenticationid : (int?)null;
            bool authbeforenow = _presenceEnd == ValueType.Now;
            DateTime? timebefore = _presenceEnd == ValueType.Custom ? OtherEnd : (DateTime?)null;
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                try
                {
                    dbc.editpresence(_loggedpersonid, _personid, PersonDuty?.persondutyid, Area.areaid, Activity.activityid, authafterid, authafternow, timeafter, authbeforeid, authbeforenow, timebefore, (short)_wtctype, _originalstartauth?.authenticationid, _innerauthenticationids, _note);
                }
                catch (Exception e) when (PresenceAlreadyAuthorizedException.IsExceptionAlreadyAuthorizedException(e))
                {
                    // Only errors recognised as already-authorized are rewrapped; any other
                    // exception propagates unchanged.
                    throw new PresenceAlreadyAuthorizedException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Edit constructor: the lookup window for neighbours is the presence's own interval, and
        /// existing area, activity and duty are preselected if still allowed.
        /// </summary>
        protected EditPresenceDialogAbs(int? loggedPersonId, PersonPresence personPresence, bool fillEnd)
        {
            _loggedpersonid = loggedPersonId;
            _personid = personPresence.Presence.personid;
            _originalstartauth = personPresence.Presence.startauthentication;
            // A null id list becomes an empty string, matching the new-presence constructor.
            _innerauthenticationids = personPresence.Presence.innerauthenticationids == null ? "" : String.Join(",", personPresence.Presence.innerauthenticationids);
            _wtctype = WorkTimeChangeType.ChangeAuthentication;
            Note = personPresence.Presence.startauthentication?.note;
            CanEditNote = personPresence.Presence.startauthentication != null;

            initContextData(
                    personPresence.AuthorizationState,
                    personPresence.Area?.areaid,
                    personPresence.Activity?.activityid,
                    personPresence.Presence.persondutyid,
                    personPresence.Interval.From,
                    personPresence.Interval.To);

            OtherBeginning = personPresence.Interval.From;
            OtherEnd = personPresence.Interval.To;

            // Begin starts as Custom so OtherBeginning, the current start, is used unless the user
            // changes mode.
            PresenceBegining = ValueType.Custom;
            // fillEnd closes an open presence at the current time and selects the compact layout;
            // otherwise an open presence keeps an unset end and a closed one edits its stored end.
            if (fillEnd)
            {
                if (!personPresence.IsOpen)
                    throw new InvalidOperationException("attempt to close already closed presence!");

                PresenceEnd = ValueType.Now;
                IsCompact = true;
            }
            else
                if (personPresence.IsOpen)
                PresenceEnd = ValueType.UnsetValue;
            else
                PresenceEnd = ValueType.Custom;
        }

        /// <summary>
        /// New-presence constructor: both neighbours are searched around a single instant and
        /// nothing is preselected.
        /// </summary>
        protected EditPresenceDialogAbs(int? loggedPersonId,int personid, DateTime currentDateTime)
        {
            // Drops sub-second ticks, e.g. 10:15:30.750 loses 7,500,000 ticks and becomes
            // 10:15:30.000.
            DateTime timesecondprecision = currentDateTime.AddTicks(-(currentDateTime.Ticks % TimeSpan.TicksPerSecond));
            if (timesecondprecision.Millisecond != 0)
                throw new System.Exception("creating time without milliseconds failed");
            
            _loggedpersonid = loggedPersonId;
            _personid = personid;
            _originalstartauth = null;
            _innerauthenticationids = "";
            _wtctype = WorkTimeChangeType.NewAuthentication;
            Note = "";
            CanEditNote = true;

            initContextData(
                AuthState.Invalid,
                null,
                null,
                null,
                timesecondprecision,
                timesecondprecision);

            OtherBeginning = timesecondprecision;
            OtherEnd = timesecondprecision;

            // Nearest is chosen only when a neighbour exists, because Save and validation
            // dereference it in that mode.
            PresenceBegining = PreviousAuthentication == null ? ValueType.Custom : ValueType.Nearest;
            PresenceEnd = NextAuthentication == null ? ValueType.Custom : ValueType.Nearest;
        }

        /// <summary>
        /// Sets the neighbours, choice lists and preselections that validation and Save rely on;
        /// requires _personid and _loggedpersonid to be set first.
        /// </summary>
        protected void initContextData(AuthState aauthstate, int? areaid, int? activityid, int? persondutyid, DateTime nearestauthbefore, DateTime nearestauthafter)
        {
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // Latest authentication strictly before the start and earliest strictly after the
                // end; either is null when none exists.
                PreviousAuthentication = dbc.effauthentications.Where(pir => pir.personid == _personid && pir.requesttime < nearestauthbefore).OrderByDescending(pir => pir.requesttime).FirstOrDefault();
                NextAuthentication = dbc.effauthentications.Where(pir => pir.personid == _personid && pir.requesttime > nearestauthafter).OrderBy(pir => pir.requesttime).FirstOrDefault();

                bool canChangeOther = dbc.CanPersonChangePassPresenceOfOtherPerson(_loggedpersonid, _personid);
                if (canChangeOther)
                    AvailableAreas = dbc.areas.ToList();
                else if (!(aauthstate != AuthState.Authorized && _personid == _loggedpersonid && dbc.persons.Find(_loggedpersonid).caneditownpresence))
                    AvailableAreas = Enumerable.Empty<area>();
                else
                    AvailableAreas = dbc.persons.Find(_loggedpersonid).allareas(dbc).ToList();

                if (areaid == null)
                    Area = null;
                else
                {
                    // A preselected area outside the allowed list empties the list, turning
                    // CanEdit false rather than offering an area the editor may not use.
                    Area = AvailableAreas.SingleOrDefault(a => a.areaid == areaid);
                    if (Area == null)
                        AvailableAreas = Enumerable.Empty<area>();
                }

                if (canChangeOther)
                {
                    // Only activities with passpresence set are offered, all of them for editors
                    // with rights over others, otherwise those linked to the editing person.
                    AvialableActivities = dbc.activities.Where(a => a.passpresence == true).ToList();
                }
                else
                {
                    AvialableActivities = dbc.person_allactivities
                        .Where(paa => paa.personid == _loggedpersonid)
                        .Join(dbc.activities, paa => paa.activityid, a => a.activityid, (paa, a) => new {paa,a})
                        .Where(h=>h.a.passpresence == true)
                        .Select(h=>h.a).ToList();
                }

                if (activityid == null)
                    Activity = null;
                else
                {
                    Activity = AvialableActivities.SingleOrDefault(a => a.activityid == activityid);
                    if (Activity == null)
                        AvialableActivities = Enumerable.Empty<activity>();
                }

                // Duties count as active when today lies between fromdate and todate inclusive, a
                // null todate meaning open-ended.
                PersonDuties = dbc.personduties.Where(pd => pd.personid == _personid && pd.fromdate <= DateTime.Today && (pd.todate == null || pd.todate >= DateTime.Today)).ToList();

                if (persondutyid != null)
                    PersonDuty = PersonDuties.SingleOrDefault(pd => pd.persondutyid == persondutyid);
                // With no match to the preselected duty and exactly one active duty, that duty is
                // picked automatically.
                if (PersonDuty == null && PersonDuties.Count() == 1)
                    PersonDuty = PersonDuties.Single();
            }
        }

        /// <summary>
        /// Resolves begin and end times from the modes and requires end strictly after begin; e.g.
        /// a new presence with both Custom at the same second is rejected until an end is moved.
        /// </summary>
        private bool AreIntervalsValid()
        {
            DateTime begin;
            switch (PresenceBegining)
            {
                case ValueType.Nearest:
                    begin = PreviousAuthentication.requesttime;
                    break;
                case ValueType.Custom:
                    begin = OtherBeginning;
                    break;
                case ValueType.Now:
                    // A Now begin is valid only with an unset end, since there is no later time to
                    // compare.
                    return PresenceEnd == ValueType.UnsetValue;
                default:
                    throw new Exception("Neocekavana hodnota PresenceBeginning");
            }
            DateTime end;
            switch (PresenceEnd)
            {
                // An unset or Now end is accepted without comparing times.
                case ValueType.UnsetValue:
                case ValueType.Now:
                    return true;
                case ValueType.Nearest:
                    end = NextAuthentication.requesttime;
                    break;
                case ValueType.Custom:
                    end = OtherEnd;
                    break;
                default:
                    throw new Exception("Neocekavana hodnota PresenceEnd");
            }
            return end > begin;
        }
    }
}
