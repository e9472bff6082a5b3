namespace TelreLia.Core.Scheduling;

/// <summary>Best-effort scheduled automation's declarative trigger + misfire handling.
/// Values are the exact wire strings the scheduling RPC
/// surface and JSON persistence use.</summary>
public static class ScheduleMisfireModes
{
    /// <summary>
    /// Skip drops a missed run, FireWithinGrace fires only if still within grace, FireAlways fires
    /// regardless of lateness.
    /// </summary>
    public const string Skip = "skip";
    public const string FireWithinGrace = "fireWithinGrace";
    public const string FireAlways = "fireAlways";
}

public static class ScheduleMonthlyModes
{
    public const string DayOfMonth = "dayOfMonth";
    /// <summary>
    /// NthWeekday means, for example, the second Tuesday of each month.
    /// </summary>
    public const string NthWeekday = "nthWeekday";
}

public static class ScheduleRunStatus
{
    public const string Success = "success";
    public const string Failure = "failure";
    public const string Skipped = "skipped";
}
