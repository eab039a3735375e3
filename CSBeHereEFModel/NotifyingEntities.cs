/*
 * Entity classes whose scalar and reference properties each store into a private backing field
 * through the shared Set helper, so that views bound to them are told only about real changes.
 * Assigning a value equal to the current one, by the type's default equality, changes nothing and
 * raises no event. Collection properties are plain auto-properties that start as empty hash sets
 * and raise nothing when items are added or removed. Most of the classes also compare by primary
 * key in two ways: KeyEquals for objects already in memory, and GetKeyComparer for an expression
 * that can be used in a query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Lantavex.Entity;

namespace CSBeHereEFModel
{
    /// <summary>
    /// Base of the entities edited in the views: their setters raise PropertyChanged. Not mapped
    /// itself.
    /// </summary>
    public abstract class notifyingentity : INotifyPropertyChanged
    {
        /// <summary>
        /// Carries the property name that Set supplies; with no subscriber nothing is raised.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so each setter passes only
        /// the field and the new value.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The default comparer of T is used. For byte[] (serialnr) and for entity references
            // this is reference equality, so a new array holding the same bytes still counts as a
            // change and raises the event.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // The field is written before the event fires, so handlers that read the property see
            // the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Within a rounding, fromactivity becomes toactivity under the condition.
    /// </summary>
    public partial class activityxform : notifyingentity
    {
        private int _activityxformid, _worktimeroundingid;
        private int? _weekscheduleid;
        private ActivityXFormCondition _condition;
        private activity _fromactivity, _toactivity;
        private weekschedule _weekschedule;

        public int activityxformid { get => _activityxformid; set => Set(ref _activityxformid, value); }
        public int worktimeroundingid { get => _worktimeroundingid; set => Set(ref _worktimeroundingid, value); }
        public ActivityXFormCondition condition { get => _condition; set => Set(ref _condition, value); }
        public virtual activity fromactivity { get => _fromactivity; set => Set(ref _fromactivity, value); }
        public virtual activity toactivity { get => _toactivity; set => Set(ref _toactivity, value); }
        /// <summary>
        /// weekscheduleid and weekschedule are separate fields. Setting one does not touch the
        /// other here, and each raises its own PropertyChanged.
        /// </summary>
        public int? weekscheduleid { get => _weekscheduleid; set => Set(ref _weekscheduleid, value); }
        public virtual weekschedule weekschedule { get => _weekschedule; set => Set(ref _weekschedule, value); }
    }

    public partial class controller : notifyingentity, IKeyEquatable<controller>
    {
        private int _controllerid;
        private int? _weekscheduleid;
        private string _name, _reportmissingsdemail;
        private byte[] _serialnr;
        private bool _reportnotresponding;
        private weekschedule _weekschedule;

        public int controllerid { get => _controllerid; set => Set(ref _controllerid, value); }
        public string name { get => _name; set => Set(ref _name, value); }
        public byte[] serialnr { get => _serialnr; set => Set(ref _serialnr, value); }
        /// <summary>
        /// Where a missing SD card is reported; null = not reported.
        /// </summary>
        public string reportmissingsdemail { get => _reportmissingsdemail; set => Set(ref _reportmissingsdemail, value); }
        public bool reportnotresponding { get => _reportnotresponding; set => Set(ref _reportnotresponding, value); }
        /// <summary>
        /// The door is opened by this schedule; null = no schedule.
        /// </summary>
        public int? weekscheduleid { get => _weekscheduleid; set => Set(ref _weekscheduleid, value); }
        public virtual weekschedule weekschedule { get => _weekschedule; set => Set(ref _weekschedule, value); }
        /// <summary>
        /// Both collections start empty, so CloneFrom can iterate and add to them on a controller
        /// that has not been loaded.
        /// </summary>
        public virtual ICollection<rolecontroller> rolecontrollers { get; set; } = new HashSet<rolecontroller>();
        public virtual ICollection<authentdevice> authentdevices { get; set; } = new HashSet<authentdevice>();

        /// <summary>
        /// Only controllerid is compared, so two unsaved controllers that both still have id 0
        /// count as equal.
        /// </summary>
        public bool KeyEquals(controller other) => other != null && other.controllerid == controllerid;

        public Expression<Func<controller, bool>> GetKeyComparer()
        {
            // The key is copied into a local before the expression is built. The expression
            // therefore holds the id as it is now, and later changes to controllerid do not alter
            // it.
            var id = controllerid;
            return c => c.controllerid == id;
        }

        /// <summary>
        /// Takes over the settings and the door rights of source. Roles that source has no link
        /// for lose the right; links are changed or added, never removed.
        /// </summary>
        public void CloneFrom(controller source)
        {
            reportmissingsdemail = source.reportmissingsdemail;
            reportnotresponding = source.reportnotresponding;
            // Only the reference is copied; weekscheduleid is not assigned here.
            weekschedule = source.weekschedule;
            // First pass: an existing link keeps or gains the right only if source has a link for
            // the same role with canOpenDoor true. With source links {role 1: true, role 2:
            // false}, existing links for role 2 and for role 3 both end with canOpenDoor false.
            foreach (var rc in rolecontrollers)
                rc.canOpenDoor = source.rolecontrollers.Any(s => s.roleid == rc.roleid && s.canOpenDoor);
            // Second pass adds links for roles that source has and this controller lacks, copying
            // source's canOpenDoor. ToList evaluates the filter against the links as they stand
            // before any link is added.
            foreach (var src in source.rolecontrollers.Where(s => !rolecontrollers.Any(rc => rc.roleid == s.roleid)).ToList())
                rolecontrollers.Add(new rolecontroller { roleid = src.roleid, role = src.role, controller = this, canOpenDoor = src.canOpenDoor });
        }
    }

    public partial class relocationrule : notifyingentity, IKeyEquatable<relocationrule>
    {
        private int _relocationruleid, _priority;
        private string _name;
        private RelocationSourceMode _sourceactivitymode, _sourceareamode, _teammode;
        private RelocationChangeMode _targetactivitymode, _targetareamode;
        private activity _activity, _sourceactivity;
        private area _area, _sourcearea;
        private team _team;

        public int relocationruleid { get => _relocationruleid; set => Set(ref _relocationruleid, value); }
        public string name { get => _name; set => Set(ref _name, value); }
        /// <summary>
        /// Relocation.Moves orders rules by this value ascending and takes the first that matches,
        /// so lower numbers win; among equal priorities the order of the input decides.
        /// </summary>
        public int priority { get => _priority; set => Set(ref _priority, value); }
        /// <summary>
        /// With RelocationSourceMode.any, Relocation's matching ignores the corresponding
        /// sourceactivity, sourcearea or team. With any other mode, that entity's id must equal the
        /// pass's activity, area or the person's team.
        /// </summary>
        public RelocationSourceMode sourceactivitymode { get => _sourceactivitymode; set => Set(ref _sourceactivitymode, value); }
        public RelocationSourceMode sourceareamode { get => _sourceareamode; set => Set(ref _sourceareamode, value); }
        public RelocationSourceMode teammode { get => _teammode; set => Set(ref _teammode, value); }
        /// <summary>
        /// With RelocationChangeMode.set, Relocation.Moves takes activity or area as the new value,
        /// and a null target yields a null id. With any other mode the pass keeps its current
        /// value.
        /// </summary>
        public RelocationChangeMode targetactivitymode { get => _targetactivitymode; set => Set(ref _targetactivitymode, value); }
        public RelocationChangeMode targetareamode { get => _targetareamode; set => Set(ref _targetareamode, value); }
        public virtual activity sourceactivity { get => _sourceactivity; set => Set(ref _sourceactivity, value); }
        public virtual area sourcearea { get => _sourcearea; set => Set(ref _sourcearea, value); }
        public virtual team team { get => _team; set => Set(ref _team, value); }
        /// <summary>
        /// The target activity.
        /// </summary>
        public virtual activity activity { get => _activity; set => Set(ref _activity, value); }
        /// <summary>
        /// The target area.
        /// </summary>
        public virtual area area { get => _area; set => Set(ref _area, value); }

        /// <summary>
        /// Like controller, equality and the query expression use only relocationruleid, captured
        /// at call time.
        /// </summary>
        public bool KeyEquals(relocationrule other) => other != null && other.relocationruleid == relocationruleid;

        public Expression<Func<relocationrule, bool>> GetKeyComparer()
        {
            var id = relocationruleid;
            return r => r.relocationruleid == id;
        }
    }

    /// <summary>
    /// A change of a presence made by hand: person1 made it, person2 (personid) is the person
    /// whose presence changed. presauthid null = not authorized yet.
    /// </summary>
    public partial class worktimechange : notifyingentity, IKeyEquatable<worktimechange>
    {
        private int _worktimechangeid, _personid;
        private int? _madebypersonid, _presauthid, _areaid, _activityid;
        private DateTime _madeat, _startdatetime;
        private DateTime? _enddatetime;
        private WorkTimeChangeType _wtctype;
        private person _person1, _person2;
        private presauth _presauth;
        private area _area;
        private activity _activity;

        public int worktimechangeid { get => _worktimechangeid; set => Set(ref _worktimechangeid, value); }
        public DateTime madeat { get => _madeat; set => Set(ref _madeat, value); }
        public int? madebypersonid { get => _madebypersonid; set => Set(ref _madebypersonid, value); }
        /// <summary>
        /// The two ForeignKey attributes tie each of the two person references to its own key
        /// property, madebypersonid for person1 and personid for person2.
        /// </summary>
        [ForeignKey(nameof(madebypersonid))]
        public virtual person person1 { get => _person1; set => Set(ref _person1, value); }
        public int personid { get => _personid; set => Set(ref _personid, value); }
        [ForeignKey(nameof(personid))]
        public virtual person person2 { get => _person2; set => Set(ref _person2, value); }
        public int? presauthid { get => _presauthid; set => Set(ref _presauthid, value); }
        /// <summary>
        /// Rights.Authorize assigns this reference, and it chooses which changes to authorize by
        /// checking that presauthid is null.
        /// </summary>
        public virtual presauth presauth { get => _presauth; set => Set(ref _presauth, value); }
        public int? areaid { get => _areaid; set => Set(ref _areaid, value); }
        public virtual area area { get => _area; set => Set(ref _area, value); }
        public int? activityid { get => _activityid; set => Set(ref _activityid, value); }
        public virtual activity activity { get => _activity; set => Set(ref _activity, value); }
        public DateTime startdatetime { get => _startdatetime; set => Set(ref _startdatetime, value); }
        /// <summary>
        /// Nullable, unlike startdatetime, so a change can be stored without an end.
        /// </summary>
        public DateTime? enddatetime { get => _enddatetime; set => Set(ref _enddatetime, value); }
        public WorkTimeChangeType wtctype { get => _wtctype; set => Set(ref _wtctype, value); }

        /// <summary>
        /// Key equality uses worktimechangeid only; the person, times and type are not compared.
        /// </summary>
        public bool KeyEquals(worktimechange other) => other != null && other.worktimechangeid == worktimechangeid;

        public Expression<Func<worktimechange, bool>> GetKeyComparer()
        {
            var id = worktimechangeid;
            return w => w.worktimechangeid == id;
        }
    }

    /// <summary>
    /// Rounding and automatic pauses: the start of work is rounded up to a multiple of
    /// roundarrival, its end down to a multiple of rounddeparture (null: not rounded); after
    /// createpause_after of continuous work a pause of createpause_length with the activity is
    /// added.
    /// </summary>
    public partial class worktimerounding : notifyingentity, IKeyEquatable<worktimerounding>
    {
        private int _worktimeroundingid;
        private int? _activityid;
        private string _name;
        /// <summary>
        /// All four spans are nullable and are stored as given; nothing in this class checks that
        /// they are positive.
        /// </summary>
        private TimeSpan? _createpause_after, _createpause_length, _roundarrival, _rounddeparture;
        private activity _activity;

        public int worktimeroundingid { get => _worktimeroundingid; set => Set(ref _worktimeroundingid, value); }
        public string name { get => _name; set => Set(ref _name, value); }
        public TimeSpan? roundarrival { get => _roundarrival; set => Set(ref _roundarrival, value); }
        public TimeSpan? rounddeparture { get => _rounddeparture; set => Set(ref _rounddeparture, value); }
        public TimeSpan? createpause_after { get => _createpause_after; set => Set(ref _createpause_after, value); }
        public TimeSpan? createpause_length { get => _createpause_length; set => Set(ref _createpause_length, value); }
        public int? activityid { get => _activityid; set => Set(ref _activityid, value); }
        public virtual activity activity { get => _activity; set => Set(ref _activity, value); }
        /// <summary>
        /// The transformations that belong to this rounding; each activityxform carries the
        /// worktimeroundingid it belongs to.
        /// </summary>
        public virtual ICollection<activityxform> activityxforms { get; set; } = new HashSet<activityxform>();

        /// <summary>
        /// Compares worktimeroundingid only, so an edited copy with the same id is equal to the
        /// original.
        /// </summary>
        public bool KeyEquals(worktimerounding other) => other != null && other.worktimeroundingid == worktimeroundingid;

        public Expression<Func<worktimerounding, bool>> GetKeyComparer()
        {
            var id = worktimeroundingid;
            return w => w.worktimeroundingid == id;
        }
    }

    public partial class zone : notifyingentity, IKeyEquatable<zone>
    {
        private int _zoneid;
        private string _name;

        public int zoneid { get => _zoneid; set => Set(ref _zoneid, value); }
        public string name { get => _name; set => Set(ref _name, value); }
        /// <summary>
        /// Plain collection, so adding or removing an area raises no PropertyChanged on the zone.
        /// </summary>
        public virtual ICollection<area> areas { get; set; } = new HashSet<area>();

        public bool KeyEquals(zone other) => other != null && other.zoneid == zoneid;

        public Expression<Func<zone, bool>> GetKeyComparer()
        {
            // As in the other classes, the id is captured in a local so the returned expression
            // keeps the value from the moment of the call.
            var id = zoneid;
            return z => z.zoneid == id;
        }
    }
}
