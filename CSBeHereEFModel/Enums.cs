namespace CSBeHereEFModel
{
    /// <summary>
    /// How activity lengths are shown in the reports.
    /// </summary>
    public enum ActivityLengthMode
    {
        Days,
        Hours,
        Show_Both
    }

    /// <summary>
    /// When a rounding's activity transformation applies.
    /// </summary>
    public enum ActivityXFormCondition
    {
        NONE,
        OverMidnight,
        WorkSchedule,
        Holiday
    }

    public enum DoorState
    {
        Closed,
        Open
    }

    /// <summary>
    /// How an activity's time is counted; outofshift marks computed time outside a fixed shift.
    /// </summary>
    public enum PresenceMode
    {
        work,
        always,
        registered,
        nonwork,
        outofshift
    }

    /// <summary>
    /// set: the rule's target is written; keep: the current one stays.
    /// </summary>
    public enum RelocationChangeMode
    {
        set,
        keep
    }

    /// <summary>
    /// any: everybody matches; equal: only who has the rule's source value.
    /// </summary>
    public enum RelocationSourceMode
    {
        any,
        equal
    }

    /// <summary>
    /// The payroll report sorts by this, so the order of the values is the order of its sections.
    /// </summary>
    public enum ReportingType
    {
        Unknown,
        Days,
        Hours,
        WageByHours,
        FixedWage,
        persondutynotreported
    }

    public enum WorkTimeChangeType : short
    {
        NewAuthentication,
        ChangeAuthentication,
        Deleted
    }
}
