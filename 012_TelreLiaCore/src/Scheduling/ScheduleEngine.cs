namespace TelreLia.Core.Scheduling;

/// <summary>
/// Decides when schedules are due and runs them. Each <see cref="TickAsync"/> runs every enabled
/// schedule whose <see cref="Schedule.NextDueAt"/> has come, records the run and plans the next
/// occurrence; an occurrence that came due before the engine's first tick (the server was off)
/// runs only when the schedule's misfire setting allows it.
/// </summary>
public class ScheduleEngine
{
    private readonly ScheduleStore _store;
    private readonly IScheduleActionExecutor _executor;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset? _lastTick;

    public ScheduleEngine(ScheduleStore store, IScheduleActionExecutor executor)
    {
        _store = store;
        _executor = executor;
    }

    /// <summary>The interval rules' counting origin: the schedule's creation time as UTC.</summary>
    public static DateTimeOffset AnchorOf(Schedule schedule) => schedule.CreatedAt.Kind == DateTimeKind.Local
        ? new DateTimeOffset(schedule.CreatedAt).ToUniversalTime()
        : new DateTimeOffset(DateTime.SpecifyKind(schedule.CreatedAt, DateTimeKind.Utc));

    /// <summary>
    /// Sets <see cref="Schedule.NextDueAt"/> to the first occurrence after <paramref name="now"/>
    /// (null when disabled) and <see cref="Schedule.ExpiredAt"/> when the rule never fires again.
    /// </summary>
    public void Plan(Schedule schedule, DateTimeOffset now)
    {
        if (!schedule.Enabled)
        {
            schedule.NextDueAt = null;
            return;
        }

        schedule.NextDueAt = ScheduleCalculator.NextOccurrence(schedule.Rule, schedule.TimeZone, now, AnchorOf(schedule));
        schedule.ExpiredAt = schedule.NextDueAt is null ? now : null;
    }

    /// <summary>The next <paramref name="count"/> occurrences of the schedule after <paramref name="now"/>.</summary>
    public static List<DateTimeOffset> Occurrences(Schedule schedule, DateTimeOffset now, int count)
        => ScheduleCalculator.Occurrences(schedule.Rule, schedule.TimeZone, now, AnchorOf(schedule), count);

    /// <summary>Runs what is due at <paramref name="now"/>.</summary>
    public async Task TickAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var previousTick = _lastTick;
            _lastTick = now;
            foreach (var schedule in await _store.GetAllAsync())
            {
                ct.ThrowIfCancellationRequested();
                if (!schedule.Enabled)
                {
                    if (schedule.NextDueAt is not null)
                    {
                        schedule.NextDueAt = null;
                        await _store.SaveAsync(schedule);
                    }
                    continue;
                }

                if (schedule.ExpiredAt is not null) continue;

                if (schedule.NextDueAt is not { } due)
                {
                    Plan(schedule, now);
                    await _store.SaveAsync(schedule);
                    continue;
                }

                if (due > now) continue;

                // Due since the last tick: on time. Due before the first tick: missed while off.
                var onTime = previousTick is { } last && due > last;
                if (onTime || ScheduleCalculator.ShouldFireMissed(schedule.Misfire, due, now))
                {
                    Plan(schedule, now);
                    await RunAsync(schedule, ct);
                }
                else
                {
                    Plan(schedule, now);
                    await _store.SaveAsync(schedule);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Runs the schedule now, whatever its rule says; null for an unknown id.</summary>
    public async Task<ScheduleRunResult?> RunNowAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var schedule = await _store.GetAsync(id);
            if (schedule is null) return null;
            return await RunAsync(schedule, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ScheduleRunResult> RunAsync(Schedule schedule, CancellationToken ct)
    {
        ScheduleRunResult result;
        try
        {
            result = await _executor.ExecuteAsync(schedule, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = ScheduleRunResult.Failure(ex.Message);
        }

        schedule.LastRunAt = DateTimeOffset.UtcNow;
        schedule.LastRunStatus = result.Status;
        schedule.LastRunError = result.Error;
        schedule.RunCount++;
        await _store.SaveRunAsync(schedule);
        if (schedule.DeleteAfterRun) await _store.DeleteAsync(schedule.Id);
        return result;
    }
}
