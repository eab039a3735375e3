using System;

namespace CSBeHereEFModel
{
    // Rows of the database's views and functions; not mapped, the context's members project into
    // them.

    /// <summary>
    /// An accepted authentication that no work-time change has superseded.
    /// </summary>
    public class effauthentication
    {
        public int authenticationid { get; set; }
        public int personid { get; set; }
        public DateTime requesttime { get; set; }
    }

    /// <summary>
    /// An activity the person may choose.
    /// </summary>
    public class person_allactivity
    {
        public int personid { get; set; }
        public int activityid { get; set; }
    }

    /// <summary>
    /// A day of a vacation, or a public holiday (vacationid null), of a person.
    /// </summary>
    public class computeblockpresence_Result
    {
        public int personid { get; set; }
        public DateTime dt { get; set; }
        public int? vacationid { get; set; }
        public int activityid { get; set; }
    }

    /// <summary>
    /// A shift of a week schedule: it starts between mindatetimefrom and maxdatetimefrom and ends
    /// between mindatetimeto and maxdatetimeto.
    /// </summary>
    public class computeshiftinstances_Result
    {
        public int weekscheduleid { get; set; }
        public DateTime? mindatetimefrom { get; set; }
        public DateTime? maxdatetimefrom { get; set; }
        public DateTime? mindatetimeto { get; set; }
        public DateTime? maxdatetimeto { get; set; }
    }

    /// <summary>
    /// A shift a person has to work in a duty, with its hours.
    /// </summary>
    public class computepersonshifts_Result : computeshiftinstances_Result
    {
        public int personid { get; set; }
        public int persondutyid { get; set; }
        public decimal hours { get; set; }
    }

    public class computeadvancedshifts_Result : computeshiftinstances_Result
    {
        public int advancedscheduleid { get; set; }
    }

    public class GetPersonsWithChangablePassPresence_Result
    {
        public int relatedpersonid { get; set; }
    }
}
