using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// <see cref="EndpointBase"/> wrapper around a single Sonos sink (one
/// <see cref="SonosStreamSink"/>).
/// The endpoint's identity (<see cref="EndpointBase.Name"/>, <see cref="EndpointBase.Description"/>,
/// and its row in the persisted store) belongs to the manager; the endpoint only knows the
/// runtime-side identifier it needs to drive the underlying player adapter.
///
/// <para>
/// <b>Open</b> marks the endpoint enabled and runs a fire-and-forget connect loop:
/// look up the cached speaker, enable its sink, retry on failure with
/// backoff. Until the sink is running, <see cref="EndpointBase.Health"/> stays
/// <c>Degraded</c> / <c>Failed</c> so the UI shows broken-but-retrying.
/// </para>
///
/// <para>
/// <b>Close</b> disables the sink and cancels any in-flight retry loop.
/// </para>
/// </summary>
public sealed class SonosEndpoint : EndpointBase
{
    private readonly string _speakerId;
    private readonly string _ipAddress;
    private readonly INetworkSpeakerDiscovery? _discovery;
    private readonly NetworkSpeakerService _speakers;
    private readonly SonosSinkService _sinkService;
    private readonly ILogger<SonosEndpoint> _logger;

    private CancellationTokenSource? _retryCts;

    public override EndpointKind Kind => EndpointKind.Player;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => "sonos";

    public SonosEndpoint(
        string speakerId,
        string ipAddress,
        string name,
        NetworkSpeakerService speakers,
        SonosSinkService sinkService,
        ILogger<SonosEndpoint> logger,
        INetworkSpeakerDiscovery? discovery = null) : base(name)
    {
        _speakerId = speakerId;
        _ipAddress = ipAddress;
        _speakers = speakers;
        _sinkService = sinkService;
        _discovery = discovery;
        _logger = logger;
    }

    /// <summary>
    /// A second Open while already open does nothing. The connect loop runs on the thread pool
    /// under its own token, not the caller's ct, so only CloseAsync stops it.
    /// </summary>
    public override Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen) return Task.CompletedTask;

        // Discovery is optional. When it is supplied, browsing is kept running while the endpoint
        // is open.
        _discovery?.EnsureBrowsing();

        // Optimistic Open: the manager's UI flips the badge to "enabled" right away; the
        // background loop transitions Health to Healthy once the sink is enabled.
        // Callers needing to wait can poll Health.
        IsOpen = true;
        SetHealth(EndpointHealth.Degraded("Connecting…"));

        _retryCts = new CancellationTokenSource();
        var token = _retryCts.Token;
        // The task is discarded. The loop catches its own exceptions and reports through Health
        // instead of throwing.
        _ = Task.Run(() => ConnectWithRetryAsync(token));

        return Task.CompletedTask;
    }

    private async Task ConnectWithRetryAsync(CancellationToken ct)
    {
        // The back-off doubles on each failure and is capped at 60 s: 5 s, 10, 20, 40, 60, 60 and
        // so on.
        var delayMs = 5_000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Make sure the cache knows where this speaker is.
                if (!_speakers.TryGet(_speakerId, out _))
                {
                    var probed = await _speakers.DiscoverByIpAsync(_ipAddress, DiscoveryMethod.DirectIp, ct);
                    if (probed is null)
                    {
                        _logger.LogWarning("Sonos {Name} ({Id}) at {Ip} is not reachable; will retry in {Delay} ms",
                            Name, _speakerId, _ipAddress, delayMs);
                        SetHealth(EndpointHealth.Failed($"Speaker at {_ipAddress} not reachable"));
                        await Task.Delay(delayMs, ct);
                        delayMs = Math.Min(delayMs * 2, 60_000);
                        continue;
                    }
                }

                // This throws KeyNotFoundException if the speaker is still not cached. That lands
                // in the general catch below and backs off.
                await _sinkService.EnableAsync(_speakerId, ct);
                // Reset the back-off after a success, so a later failure starts again at 5 s.
                delayMs = 5_000;

                SetHealth(EndpointHealth.Healthy($"Sink running ({_ipAddress})"));
                _logger.LogInformation(
                    "Sonos endpoint {Name} connected (speakerId={Id}, ip={Ip})",
                    Name, _speakerId, _ipAddress);

                // The sink is supervised by polling every 10 s until cancelled.
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(10_000, ct);
                    // If the sink is gone or stopped, break to the outer loop. It re-enables at
                    // once, because delays happen only on failure paths.
                    if (!_sinkService.TryGet(_speakerId, out var adapter) || !adapter.IsRunning)
                    {
                        _logger.LogWarning(
                            "Sonos sink {Id} is no longer running; scheduling reconnect",
                            _speakerId);
                        SetHealth(EndpointHealth.Degraded("Reconnecting…"));
                        break;
                    }

                    // The sink can be running but not attached to the stream. Re-point it without
                    // tearing it down. A failure stays in this loop and is retried on the next
                    // poll.
                    if (!adapter.IsConnected)
                    {
                        _logger.LogInformation(
                            "Sonos {Name} not connected to stream; re-pointing to continuous stream URL",
                            Name);
                        SetHealth(EndpointHealth.Degraded("Reconnecting…"));
                        try
                        {
                            await _sinkService.ForceReconnectAsync(_speakerId, ct);
                            SetHealth(EndpointHealth.Healthy($"Sink running ({_ipAddress})"));
                            _logger.LogInformation(
                                "Sonos {Name} reconnected to continuous stream", Name);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex,
                                "ForceReconnect failed for Sonos {Id}; will retry on next cycle",
                                _speakerId);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Sonos connection attempt failed for {Name} ({Id}); retrying in {Delay} ms",
                    Name, _speakerId, delayMs);
                SetHealth(EndpointHealth.Failed(ex.Message));
                // Close can cancel during the back-off wait, and the loop then exits quietly.
                try { await Task.Delay(delayMs, ct); }
                catch (OperationCanceledException) { break; }
                delayMs = Math.Min(delayMs * 2, 60_000);
            }
        }
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancel the loop first. Otherwise its supervision would find the removed sink missing and
        // enable it again.
        if (_retryCts is not null)
        {
            await _retryCts.CancelAsync();
            _retryCts.Dispose();
            _retryCts = null;
        }
        try
        {
            // Disabling is limited to 3 s so Close cannot hang on an unreachable speaker. The
            // caller's ct is not used here.
            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _sinkService.DisableAsync(_speakerId, closeCts.Token);
        }
        catch (Exception ex)
        {
            // Disable errors are only logged. The endpoint still ends up closed and Offline.
            _logger.LogDebug(ex, "Error disabling Sonos sink {Id} on close", _speakerId);
        }
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
    }

    public override async ValueTask DisposeAsync()
    {
        // Repeated calls are harmless: the retry source is already null, and disabling an absent
        // sink does nothing.
        await CloseAsync();
    }
}
