namespace TelreLia.Core.Scheduling;

/// <summary>
/// Sent when a schedule has run: which schedule, what the run picked (if anything) and how many
/// runs it has made.
/// </summary>
public sealed record ScheduleTriggered(
    DateTimeOffset Timestamp,
    string ScheduleId,
    string ScheduleName,
    string? Pool,
    string? PickedId,
    string? PickedName,
    long? RunCount)
{
    /// <summary>The event's wire name.</summary>
    public string Kind => "scheduleTriggered";
}
