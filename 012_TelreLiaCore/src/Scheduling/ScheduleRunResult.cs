using System.Text.Json.Serialization;

namespace TelreLia.Core.Scheduling;

/// <summary>
/// Outcome of one schedule run: a <see cref="ScheduleRunStatus"/> string and the error, if any.
/// </summary>
public sealed record ScheduleRunResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("error")] string? Error = null)
{
    public static ScheduleRunResult Success() => new(ScheduleRunStatus.Success);
    public static ScheduleRunResult Failure(string error) => new(ScheduleRunStatus.Failure, error);
    public static ScheduleRunResult Skipped(string? reason = null) => new(ScheduleRunStatus.Skipped, reason);
}
