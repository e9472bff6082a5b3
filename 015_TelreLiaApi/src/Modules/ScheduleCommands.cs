/*
 * Exposes schedule control as registry commands: one runs a schedule immediately through the
 * engine, and two switch its enabled flag. The enable and disable handlers share SetEnabledAsync,
 * which loads the schedule from the store, has the engine plan it again and then saves it.
 */
using TelreLia.Core.Commands;
using TelreLia.Core.Scheduling;

namespace TelreLia.Api.Modules;

/// <summary>Registers the schedule commands.</summary>
public static class ScheduleCommands
{
    /// <summary>
    /// Registers <c>schedule.run</c> (run a schedule now), <c>schedule.enable</c> and
    /// <c>schedule.disable</c>, each taking <c>scheduleId</c>.
    /// </summary>
    public static void Register(ICommandRegistry registry, ScheduleStore store, ScheduleEngine engine)
    {
        // A local function rather than one shared list, so each of the three commands gets its own
        // argument list instance.
        List<CommandArgDef> IdArg() => [new CommandArgDef { Key = "scheduleId", Label = "Schedule", Required = true, OptionsSource = "schedules" }];

        registry.Register(new Command
        {
            Id = "schedule.run",
            Summary = "Run a schedule's actions now",
            Module = "schedules",
            Args = IdArg(),
            Handler = async (_, args, ct) =>
            {
                var id = args.GetString("scheduleId");
                var result = await engine.RunNowAsync(id, ct);
                if (result is null) return CommandResult.Fail($"Schedule '{id}' not found");
                // A null result means the engine knows no such id. Of the run statuses, only
                // ScheduleRunStatus.Failure becomes a failed command, using the run's error text
                // or a generic message; every other status succeeds with the run result as
                // payload.
                return result.Status == ScheduleRunStatus.Failure
                    ? CommandResult.Fail(result.Error ?? "Schedule run failed")
                    : CommandResult.Ok(result);
            },
        });

        registry.Register(new Command
        {
            Id = "schedule.enable",
            Summary = "Enable a schedule",
            Module = "schedules",
            Args = IdArg(),
            Handler = (_, args, _) => SetEnabledAsync(store, engine, args.GetString("scheduleId"), true),
        });

        registry.Register(new Command
        {
            Id = "schedule.disable",
            Summary = "Disable a schedule",
            Module = "schedules",
            Args = IdArg(),
            Handler = (_, args, _) => SetEnabledAsync(store, engine, args.GetString("scheduleId"), false),
        });
    }

    private static async Task<CommandResult> SetEnabledAsync(ScheduleStore store, ScheduleEngine engine, string id, bool enabled)
    {
        // Neither handler passes a cancellation token here, so the lookup and save take none.
        var schedule = await store.GetAsync(id);
        if (schedule is null) return CommandResult.Fail($"Schedule '{id}' not found");
        schedule.Enabled = enabled;
        // The schedule is planned again from the current UTC time before it is saved, so the
        // engine's plan follows the new Enabled value; the reply carries the saved schedule.
        engine.Plan(schedule, DateTimeOffset.UtcNow);
        await store.SaveAsync(schedule);
        return CommandResult.Ok(schedule);
    }
}
