/*
 * Drives the processor service from a background loop. It ticks with the current UTC time every
 * 100 ms until shutdown, when the cancellation ends the loop quietly.
 */
using Microsoft.Extensions.Hosting;

namespace TelreLia.Api.MediaProcessors;

/// <summary>Ticks the <see cref="MediaProcessorService"/> every 100 ms while the server runs.</summary>
public sealed class MediaProcessorTickerHostedService : BackgroundService
{
    private readonly MediaProcessorService _processors;

    public MediaProcessorTickerHostedService(MediaProcessorService processors)
    {
        _processors = processors;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Tick does nothing while the list is unloaded, so the processors are loaded before the
        // first tick.
        await _processors.LoadAsync();
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                _processors.Tick(DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
