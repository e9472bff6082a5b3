/*
 * Runs one Schedule's action asynchronously and returns its ScheduleRunResult.
 */
using System.Text.Json.Serialization;

namespace TelreLia.Core.Scheduling;

public interface IScheduleActionExecutor
{
    Task<ScheduleRunResult> ExecuteAsync(Schedule schedule, CancellationToken ct = default);
}
