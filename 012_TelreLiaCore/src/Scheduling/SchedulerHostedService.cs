using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Core.Scheduling;

/// <summary>Ticks the <see cref="ScheduleEngine"/> once a second while the host runs.</summary>
public class SchedulerHostedService : BackgroundService
{
    private readonly ScheduleEngine _engine;
    private readonly ILogger<SchedulerHostedService> _logger;

    public SchedulerHostedService(ScheduleEngine engine, ILogger<SchedulerHostedService> logger)
    {
        _engine = engine;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer skips ticks missed during a long TickAsync instead of firing them in a
        // burst.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // do-while: the first tick runs at start without waiting a second.
        do
        {
            try
            {
                await _engine.TickAsync(DateTimeOffset.UtcNow, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Schedule tick failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
