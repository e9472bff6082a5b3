namespace TelreLia.Io.Timecode;

using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;

/// <summary>
/// The built-in internal timecode clock. While open (the host starts it as a hosted service) it
/// ticks TimecodeSlotManager's playing internal slots forward one frame at a time, at the frame
/// rate of the lowest-numbered playing slot.
/// </summary>
public class InternalTimecodeEndpoint : EndpointBase, IHostedService
{
    /// <summary>How often the clock looks for a playing slot while none plays.</summary>
    private static readonly TimeSpan IdlePoll = TimeSpan.FromMilliseconds(5);

    private readonly TimecodeSlotManager _slotManager;
    private readonly ILogger<InternalTimecodeEndpoint>? _logger;
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private Task? _clockTask;

    public override EndpointKind Kind => EndpointKind.Timecode;
    public override EndpointDirection Direction => EndpointDirection.Source;
    public override string ProviderType => "internal-timecode";

    public InternalTimecodeEndpoint(TimecodeSlotManager slotManager, ILogger<InternalTimecodeEndpoint>? logger = null)
        : base("Internal Timecode")
    {
        _slotManager = slotManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken) => OpenAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => CloseAsync(cancellationToken);

    /// <summary>Starts the clock; opening an open clock does nothing.</summary>
    public override Task OpenAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (IsOpen)
                return Task.CompletedTask;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _clockTask = Task.Run(() => RunClockAsync(token));
            IsOpen = true;
        }
        SetHealth(EndpointHealth.Healthy("Internal clock running"));
        _logger?.LogInformation("Internal timecode clock started");
        return Task.CompletedTask;
    }

    /// <summary>Stops the clock and waits for its loop to end.</summary>
    public override async Task CloseAsync(CancellationToken ct = default)
    {
        Task? clockTask;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            cts = _cts;
            _cts = null;
            clockTask = _clockTask;
            _clockTask = null;
            IsOpen = false;
        }
        cts?.Cancel();
        if (clockTask != null)
        {
            try { await clockTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        cts?.Dispose();
        SetHealth(EndpointHealth.Offline());
    }

    /// <summary>
    /// Ticks on a stopwatch schedule, so waits that overrun do not make the clock drift: the next
    /// tick is due one frame after the previous one was due, not after it ran. The schedule
    /// restarts whenever playing begins or the pacing rate changes.
    /// </summary>
    private async Task RunClockAsync(CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        FrameRate? rate = null;
        TimeSpan nextTick = TimeSpan.Zero;

        while (!ct.IsCancellationRequested)
        {
            var pacer = _slotManager.Slots.FirstOrDefault(s => s.State == SlotState.Playing && s.IsInternalSource);
            if (pacer == null)
            {
                rate = null;
                await Task.Delay(IdlePoll, ct).ConfigureAwait(false);
                continue;
            }

            var frame = TimeSpan.FromSeconds(1.0 / pacer.FrameRate.Fps);
            if (pacer.FrameRate != rate)
            {
                rate = pacer.FrameRate;
                nextTick = clock.Elapsed + frame;
            }

            var wait = nextTick - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, ct).ConfigureAwait(false);
                continue;
            }

            nextTick += frame;
            try
            {
                _slotManager.AdvancePlayingSlots();
            }
            catch (Exception ex)
            {
                // A failing listener must not stop the clock for every other slot.
                _logger?.LogError(ex, "Internal timecode tick failed");
            }
        }
    }
}
