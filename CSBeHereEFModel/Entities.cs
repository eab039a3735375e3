using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CSBeHereEFModel
{
    public partial class activity
    {
        public int activityid { get; set; }
        public string name { get; set; }
        public bool passpresence { get; set; }
        public PresenceMode presencemode { get; set; }
        public bool countonlyinfixedschedule { get; set; }
    }

    /// <summary>
    /// Week schedules taken in turn, one a week, in the order of position.
    /// </summary>
    public partial class advancedschedule
    {
        public int advancedscheduleid { get; set; }
        public virtual ICollection<advancedscheduleweek> advancedscheduleweeks { get; set; } = new HashSet<advancedscheduleweek>();
    }

    public partial class advancedscheduleweek
    {
        public int advancedscheduleweekid { get; set; }
        public int advancedscheduleid { get; set; }
        public int position { get; set; }
        public int weekscheduleid { get; set; }
        public virtual weekschedule weekschedule { get; set; }
    }

    public partial class area
    {
        public int areaid { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The activity of a stay in this area when the pass names none; null outside.
        /// </summary>
        public int? activityid { get; set; }
        public virtual activity activity { get; set; }
    }

    /// <summary>
    /// A reader of a controller; a pass at it enters its area.
    /// </summary>
    public partial class authentdevice
    {
        public int authentdeviceid { get; set; }
        public string name { get; set; }
        public byte[] keybinarydata1 { get; set; }
        public int controllerid { get; set; }
        public int? areaid { get; set; }
        public virtual area area { get; set; }
    }

    public partial class authentication
    {
        public int authenticationid { get; set; }
        public int? personid { get; set; }
        public virtual person person { get; set; }
        public int? authentdeviceid { get; set; }
        public virtual authentdevice authentdevice { get; set; }
        public bool accepted { get; set; }
        public DateTime requesttime { get; set; }
        public DateTime dbwritetime { get; set; }
        public int? toareaid { get; set; }
        [ForeignKey(nameof(toareaid))]
        public virtual area toarea { get; set; }
        public int? persondutyid { get; set; }
        public int? activityid { get; set; }
        public string note { get; set; }
        public int authtype { get; set; }
        public int? createdwtcid { get; set; }
        [ForeignKey(nameof(createdwtcid))]
        public virtual worktimechange createdwtc { get; set; }
        /// <summary>
        /// The work-time change that replaced this authentication; null = in force.
        /// </summary>
        public int? supersededbywtcid { get; set; }
        [ForeignKey(nameof(supersededbywtcid))]
        public virtual worktimechange supersededbywtc { get; set; }
    }

    public partial class controllerdoorstate
    {
        public int controllerdoorstateid { get; set; }
        public int controllerid { get; set; }
        public DateTime hwwritetime { get; set; }
        public DoorState doorstate { get; set; }
    }

    public partial class controllerlog
    {
        public int controllerlogid { get; set; }
        public int controllerid { get; set; }
        public DateTime occuredat { get; set; }
    }

    public partial class controllerwakeup
    {
        public int controllerwakeupid { get; set; }
        public int? controllerid { get; set; }
        public DateTime dt { get; set; }
    }

    public partial class csbehereglobal
    {
        public int csbehereglobalid { get; set; }
        public int dbversion { get; set; }
        public int? cid { get; set; }
        public int? lid { get; set; }
        public ActivityLengthMode activitylengthmode { get; set; }
        public string backupspath { get; set; }
    }

    public partial class dooropening
    {
        public int dooropeningid { get; set; }
        public int? personid { get; set; }
        public virtual person person { get; set; }
        public int? authentdeviceid { get; set; }
        public virtual authentdevice authentdevice { get; set; }
        public int controllerid { get; set; }
        public virtual controller controller { get; set; }
        public bool accepted { get; set; }
        public DateTime requesttime { get; set; }
    }

    /// <summary>
    /// One run of a scheduled job.
    /// </summary>
    public partial class executioninfo
    {
        public int executioninfoid { get; set; }
        public int scheduledjobid { get; set; }
        public int? triggerno { get; set; }
        public DateTime? scheduled { get; set; }
        public DateTime start { get; set; }
        public DateTime finish { get; set; }
        public bool success { get; set; }
        public string result { get; set; }
        public int? exceptionlogid { get; set; }
    }

    public partial class exceptionlog
    {
        [Key]
        public int id { get; set; }
        public DateTime time { get; set; }
        public string message { get; set; }
        public string detail { get; set; }
    }

    public partial class globalemail
    {
        public int globalemailid { get; set; }
        public string email { get; set; }
        public bool? notifyfailedjobs { get; set; }
    }

    public partial class holiday
    {
        public int holidayid { get; set; }
        public DateTime dt { get; set; }
        public DateTime datetimefrom { get; set; }
        public DateTime datetimeto { get; set; }
        public int activityid { get; set; }
    }

    public partial class person
    {
        public int personid { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string personalnr { get; set; }
        /// <summary>
        /// The id of the person in the system imported from.
        /// </summary>
        public string externalid { get; set; }
        /// <summary>
        /// The Windows account the person signs in with, as DOMAIN\user or user.
        /// </summary>
        public string windowsaccount { get; set; }
        public bool caneditownpresence { get; set; }
        public int teamid { get; set; }
        public virtual team team { get; set; }
        /// <summary>
        /// The person's own rounding; null takes the team's.
        /// </summary>
        public int? worktimeroundingid { get; set; }
        public virtual worktimerounding worktimerounding { get; set; }
        public virtual ICollection<personduty> personduties { get; set; } = new HashSet<personduty>();
        public virtual ICollection<personmail> personmails { get; set; } = new HashSet<personmail>();
        public virtual ICollection<role> roles { get; set; } = new HashSet<role>();
        public int? persongroupid { get; set; }
        public virtual persongroup persongroup { get; set; }
        public virtual ICollection<personkey> personkeys { get; set; } = new HashSet<personkey>();

        [NotMapped]
        public string firstnamelastname => firstname + " " + lastname;
        [NotMapped]
        public string lastnamefirstname => lastname + " " + firstname;
        /// <summary>
        /// The rounding loaded with the person or the team, never null: every team has one.
        /// </summary>
        [NotMapped]
        public worktimerounding effworktimerounding => worktimerounding ?? team.worktimerounding;
    }

    /// <summary>
    /// A work contract of a person; a null todate is open-ended.
    /// </summary>
    public partial class personduty
    {
        public int persondutyid { get; set; }
        public int personid { get; set; }
        public virtual person person { get; set; }
        public string name { get; set; }
        public DateTime fromdate { get; set; }
        public DateTime? todate { get; set; }
        public ReportingType reportingtype { get; set; }
        public decimal? dayhours { get; set; }
        /// <summary>
        /// Hours of counted presence in a day that earn a meal ticket.
        /// </summary>
        public decimal? mealticketafterhours { get; set; }
        public decimal? hourlywage { get; set; }
        public decimal? fixedwage { get; set; }
        /// <summary>
        /// The shifts the person has to work; null = none.
        /// </summary>
        public int? weekscheduleid { get; set; }
        public virtual weekschedule weekschedule { get; set; }
        public virtual ICollection<persondutymonthworksum> persondutymonthworksums { get; set; } = new HashSet<persondutymonthworksum>();
        public virtual ICollection<personduty_activityxform> personduty_activityxforms { get; set; } = new HashSet<personduty_activityxform>();
    }

    /// <summary>
    /// Within the week schedule's shifts, fromactivity becomes toactivity.
    /// </summary>
    public partial class personduty_activityxform
    {
        [Key]
        public int pdactxformid { get; set; }
        public int persondutyid { get; set; }
        public int? weekscheduleid { get; set; }
        public virtual activity fromactivity { get; set; }
        public virtual activity toactivity { get; set; }
    }

    /// <summary>
    /// The overtime balance of a duty's month (month = its first day), in minutes.
    /// </summary>
    public partial class persondutymonthworksum
    {
        public int persondutymonthworksumid { get; set; }
        public int persondutyid { get; set; }
        public DateTime month { get; set; }
        public int? monthstartminutes { get; set; }
        public int? monthendminutes { get; set; }
    }

    public partial class personmail
    {
        public int personmailid { get; set; }
        public int personid { get; set; }
        public string mail { get; set; }
        /// <summary>
        /// The address receives the work report.
        /// </summary>
        public bool vykazprace { get; set; }
    }

    /// <summary>
    /// An authorization: who authorized (null = nobody logged in), and when.
    /// </summary>
    public partial class presauth
    {
        public int presauthid { get; set; }
        public int? personid { get; set; }
        public virtual person person { get; set; }
        public DateTime authorizedat { get; set; }
    }

    public partial class persongroup
    {
        public int persongroupid { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// An external course name (of an import) mapped to a person group.
    /// </summary>
    public partial class persongroupalias
    {
        public int persongroupaliasid { get; set; }
        public string alias { get; set; }
        public int persongroupid { get; set; }
        public virtual persongroup persongroup { get; set; }
    }

    /// <summary>
    /// A card or chip of a person: keydata of the technology keytechid, as the text it was read
    /// from.
    /// </summary>
    public partial class personkey
    {
        public int personkeyid { get; set; }
        public int personid { get; set; }
        public int keytechid { get; set; }
        public byte[] keydata { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// A saved list of persons (relatedpersonid) of a person's setting.
    /// </summary>
    public partial class personsetting
    {
        public int personsettingid { get; set; }
        public int personid { get; set; }
        public string settingkey { get; set; }
        public int? relatedpersonid { get; set; }
        [ForeignKey(nameof(relatedpersonid))]
        public virtual person relatedperson { get; set; }
    }

    public partial class role
    {
        public int roleid { get; set; }
        public string name { get; set; }
        public virtual ICollection<rolemodule> rolemodules { get; set; } = new HashSet<rolemodule>();
    }

    /// <summary>
    /// The role grants the access level of the module (by its name).
    /// </summary>
    public partial class rolemodule
    {
        public int rolemoduleid { get; set; }
        public int roleid { get; set; }
        public string modulename { get; set; }
        public short accesslevel { get; set; }
    }

    /// <summary>
    /// Whether the role's members may open the controller's door.
    /// </summary>
    public partial class rolecontroller
    {
        public int roleid { get; set; }
        public virtual role role { get; set; }
        public int controllerid { get; set; }
        public virtual controller controller { get; set; }
        public bool canOpenDoor { get; set; }
    }

    /// <summary>
    /// A job of jobtype (its type name) run by the cron expression with the parameters jobdata
    /// (a JSON object of strings).
    /// </summary>
    public partial class scheduledjob
    {
        public int scheduledjobid { get; set; }
        public string friendlyname { get; set; }
        public bool notifyiffailed { get; set; }
        public string jobtype { get; set; }
        public string jobdata { get; set; }
        public string cronexpression { get; set; }
    }

    public partial class signal
    {
        public int signalid { get; set; }
        public DateTime signaltime { get; set; }
        public int? personid { get; set; }
        public virtual person person { get; set; }
        public int authentdeviceid { get; set; }
        public virtual authentdevice authentdevice { get; set; }
    }

    public partial class smtpsetting
    {
        public int smtpsettingid { get; set; }
        public string host { get; set; }
        public int port { get; set; }
        public string username { get; set; }
        /// <summary>
        /// UTF-16 text.
        /// </summary>
        public byte[] password { get; set; }
        public bool usessl { get; set; }
        public string senderemail { get; set; }
        public string sendername { get; set; }
    }

    public partial class team
    {
        public int teamid { get; set; }
        public string name { get; set; }
        public int worktimeroundingid { get; set; }
        public virtual worktimerounding worktimerounding { get; set; }
        /// <summary>
        /// Changes and authorizes the presences and vacations of the team's members.
        /// </summary>
        public int? leaderid { get; set; }
        public virtual person leader { get; set; }
    }

    /// <summary>
    /// An external team name (of an import) mapped to a team.
    /// </summary>
    public partial class teamalias
    {
        public int teamaliasid { get; set; }
        public string teamalias1 { get; set; }
        public int teamid { get; set; }
        public virtual team team { get; set; }
    }

    /// <summary>
    /// A leave or absence block from fromdate to todate, both days included; presauthid null = not
    /// authorized yet.
    /// </summary>
    public partial class vacation
    {
        public int vacationid { get; set; }
        public int persondutyid { get; set; }
        public virtual personduty personduty { get; set; }
        public DateTime fromdate { get; set; }
        public DateTime todate { get; set; }
        public int activityid { get; set; }
        public virtual activity activity { get; set; }
        public int? presauthid { get; set; }
        public virtual presauth presauth { get; set; }
    }

    /// <summary>
    /// A button of a Wiegand reader: the code it sends and the activity it chooses.
    /// </summary>
    public partial class wiegandbutton
    {
        public int wiegandbuttonid { get; set; }
        public int code { get; set; }
        public int? activityid { get; set; }
        public virtual activity activity { get; set; }
    }

    public partial class weekschedule
    {
        public int weekscheduleid { get; set; }
        public string name { get; set; }
        public virtual ICollection<weekscheduleshift> weekscheduleshifts { get; set; } = new HashSet<weekscheduleshift>();
    }

    /// <summary>
    /// A shift on a weekday: it starts between mintimefrom and maxtimefrom and ends between
    /// mintimeto and maxtimeto. An end not later than mintimefrom is on the next day.
    /// </summary>
    public partial class weekscheduleshift
    {
        public int weekscheduleshiftid { get; set; }
        public int weekscheduleid { get; set; }
        public DayOfWeek weekday { get; set; }
        public TimeSpan mintimefrom { get; set; }
        public TimeSpan maxtimefrom { get; set; }
        public TimeSpan mintimeto { get; set; }
        public TimeSpan maxtimeto { get; set; }
        public decimal hours { get; set; }
    }
}
