using TelreLia.Core.Commands;

namespace TelreLia.Core.Scheduling;

/// <summary>
/// Runs a schedule's enabled "command" actions through the command bus as the system, in order.
/// </summary>
public class ScheduleActionExecutor : IScheduleActionExecutor
{
    private readonly ICommandBus _bus;

    public ScheduleActionExecutor(ICommandBus bus) => _bus = bus;

    /// <summary>
    /// Success when every command ran, failure with the joined errors when any failed, skipped
    /// when the schedule has no enabled command action.
    /// </summary>
    public async Task<ScheduleRunResult> ExecuteAsync(Schedule schedule, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var ran = 0;
        foreach (var action in schedule.Actions)
        {
            if (!action.Enabled || action.Kind != "command" || string.IsNullOrWhiteSpace(action.CommandId)) continue;
            ran++;
            var args = action.Args is null ? null : new Dictionary<string, object?>(action.Args);
            var result = await _bus.ExecuteAsync(action.CommandId, args, ShowContext.System, ct);
            if (!result.Success) errors.Add($"{action.CommandId}: {result.Error}");
        }

        if (errors.Count > 0) return ScheduleRunResult.Failure(string.Join("; ", errors));
        return ran == 0 ? ScheduleRunResult.Skipped("No enabled command actions") : ScheduleRunResult.Success();
    }
}
