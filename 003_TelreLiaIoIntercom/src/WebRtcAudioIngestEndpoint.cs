using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Abstractions;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// One studio audio I/O channel group published **into** a LiveKit room as
/// audio tracks.
///
/// **Channel slice**: the published tracks are a contiguous
/// `Channels`-wide span starting at **StartChannel** of the capture buffer.
/// The capture (`DeviceName`, or a persisted audio input endpoint named by
/// `AudioEndpointId`) is the device; `StartChannel` is the **start of the
/// slice** inside it.
/// </summary>
public sealed class WebRtcAudioIngestEndpoint : EndpointBase
{
    public const string ProviderTypeName = "webrtc-ingest-audio";

    public override EndpointKind Kind => EndpointKind.AudioInput;
    public override EndpointDirection Direction => EndpointDirection.Ingress;
    public override string ProviderType => ProviderTypeName;

    /// <summary>LiveKit room the tracks are published into.</summary>
    public string RoomName { get; }
    public string WebRtcServerId { get; }

    /// <summary>Capture (physical device) name. "Default" when none is given.</summary>
    public string DeviceName { get; }

    /// <summary>1-based start channel of this track's slice inside the captured device stream. Default 1.</summary>
    public int StartChannel { get; }

    /// <summary>Width of this track's channel slice (1 = mono, 2 = stereo, …).</summary>
    public int Channels { get; }

    /// <summary>The persisted audio input endpoint this ingest taps, if any. Null = own capture on <see cref="DeviceName"/>.</summary>
    public string AudioEndpointId { get; }

    public string? AssignedNodeId { get; }

    /// <summary>True while the tracks are being published into the room.</summary>
    public bool IsPublishing { get; private set; }

    /// <summary>
    /// <paramref name="startChannel"/> is the 1-based start channel of this
    /// ingest track's slice inside the captured device stream (default 1);
    /// the physical device stays in <paramref name="deviceName"/>.
    /// </summary>
    public WebRtcAudioIngestEndpoint(
        string name,
        string? deviceName,
        int channels,
        string roomName,
        string? webRtcServerId,
        string? assignedNodeId,
        string? audioEndpointId,
        IEndpointRegistry registry,
        ILoggerFactory loggerFactory,
        WebRtcSidecarLease? lease = null,
        int startChannel = 1)
        : base(name)
    {
        DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Default" : deviceName;
        // Real start channel of this track's slice. Default 1.
        StartChannel = Math.Clamp(startChannel, 1, 256);
        Channels = Math.Clamp(channels, 1, 256);
        RoomName = roomName;
        WebRtcServerId = webRtcServerId;
        AssignedNodeId = assignedNodeId;
        AudioEndpointId = string.IsNullOrWhiteSpace(audioEndpointId) ? null : audioEndpointId;
        _registry = registry;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<WebRtcAudioIngestEndpoint>();
        _lease = lease;
        _leaseKey = "ingest-audio:" + name;

        // Config records the normalized values. A missing endpoint id or node id is stored as ""
        // instead of null.
        Config = new Dictionary<string, object>
        {
            ["deviceName"] = DeviceName,
            ["startChannel"] = StartChannel,
            ["channels"] = Channels,
            ["roomName"] = RoomName,
            ["webrtcServerId"] = WebRtcServerId,
            ["audioEndpointId"] = AudioEndpointId ?? "",
            ["assignedNodeId"] = AssignedNodeId ?? "",
        };
    }

    private readonly IEndpointRegistry _registry;
    private readonly WebRtcSidecarLease? _lease;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly string _leaseKey;

    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private LocalAudioInputEndpoint? _ownedCapture;
    private IAudioCaptureEndpoint? _tappedCapture;
    private bool _ownsCapture;

    public override Task OpenAsync(CancellationToken ct = default)
    {
        // Open is idempotent. A second call does not start a second run loop.
        if (IsOpen) return Task.CompletedTask;
        IsOpen = true;
        // The lease is taken once per open and released in CloseAsync under the same key.
        _lease?.Acquire(_leaseKey);
        SetHealth(EndpointHealth.Degraded("Starting audio ingest…"));

        _runCts = new CancellationTokenSource();
        _runTask = Task.Run(() => RunLoopAsync(_runCts.Token), _runCts.Token);
        return Task.CompletedTask;
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancel first, then wait at most 4 s for the loop to exit. A timeout or an error is
        // swallowed so that close always finishes the teardown.
        try { _runCts?.Cancel(); } catch { }
        if (_runTask is not null)
        {
            try { await _runTask.WaitAsync(TimeSpan.FromSeconds(4), ct); } catch { }
        }
        // Teardown runs after the loop has stopped or timed out, so a running iteration is not
        // handed a disposed capture.
        await TeardownCaptureAsync();

        IsOpen = false;
        IsPublishing = false;
        _lease?.Release(_leaseKey);
        SetHealth(EndpointHealth.Offline());
    }

    public override async ValueTask DisposeAsync()
    {
        await CloseAsync();
    }

    /// <summary>Name shown in diagnostics (tapped endpoint, else our own).</summary>
    public string CaptureEndpointName =>
        (_tappedCapture ?? (IAudioCaptureEndpoint?)_ownedCapture)?.Name ?? DeviceName;

    /// <summary>
    /// Read the capture's overall peak and the highest peak over this
    /// endpoint's channel slice. Health/diagnostics only.
    /// </summary>
    public (float capturePeak, float slicePeak) ReadCapturePeaks()
    {
        // A tapped capture wins over the owned one. The same preference is used for
        // CaptureEndpointName.
        var capture = _tappedCapture ?? (IAudioCaptureEndpoint?)_ownedCapture;
        if (capture is null) return (0f, 0f);
        float capturePeak = capture.PeakLevel;
        float slicePeak = 0f;
        for (int i = 0; i < Channels; i++)
            slicePeak = Math.Max(slicePeak, capture.ChannelPeak(StartChannel + i));
        return (capturePeak, slicePeak);
    }

    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // Health is recomputed only while publishing. Otherwise the last status set by the run
        // loop is returned unchanged.
        if (IsOpen && IsPublishing)
        {
            var (capturePeak, slicePeak) = ReadCapturePeaks();
            SetHealth(WebRtcAudioIngestHealth.Describe(CaptureEndpointName, StartChannel, Channels, RoomName, capturePeak, slicePeak));
        }
        return Task.FromResult(Health);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                IsPublishing = false;
                attempt++;
                // Backoff grows by 3 s per consecutive failure and is capped at 30 s. For example,
                // attempt 1 waits 3 s, attempt 4 waits 12 s, and attempt 10 or later waits 30 s.
                var delay = TimeSpan.FromSeconds(Math.Min(30, 3 * attempt));
                SetHealth(EndpointHealth.Degraded($"{ex.Message} — retry in {(int)delay.TotalSeconds}s"));
                _logger.LogWarning(ex, "Audio ingest '{Name}' failed; retrying", Name);
                // If close cancels the token during the backoff wait, Task.Delay throws, and that
                // exits the loop instead of retrying.
                try { await Task.Delay(delay, ct); } catch { break; }
            }
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var sfu = await WebRtcSfuAccess.ResolveAsync(WebRtcServerId, _registry, ct);
        if (sfu is null)
        {
            // The not-available paths return normally rather than throwing. RunLoopAsync then
            // re-enters after this fixed wait without incrementing the backoff attempt.
            SetHealth(EndpointHealth.Degraded($"WebRTC server '{WebRtcServerId}' is not available"));
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            return;
        }

        // Only a local LiveKit server is started on demand. A remote server is used as resolved,
        // with no status check here.
        if (sfu.IsLocal && sfu.LocalServer is { } local &&
            (local.Manager.Status is not (LiveKitStatus.Running or LiveKitStatus.Starting)))
        {
            await local.EnsureRunningAsync(ct);
            if (local.Manager.Status is not (LiveKitStatus.Running or LiveKitStatus.Starting))
            {
                SetHealth(EndpointHealth.Degraded(local.Manager.StatusMessage ?? "LiveKit server is not running"));
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                return;
            }
        }

        var capture = await ResolveCaptureAsync(ct);
        // A tapped endpoint that failed to open still reaches this point, because its OpenAsync
        // error is swallowed. It is reported here as not open and retried after 3 s.
        if (capture is null || !capture.IsOpen)
        {
            SetHealth(EndpointHealth.Degraded($"Audio input '{AudioEndpointId ?? DeviceName}' is not open"));
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            return;
        }

        // This endpoint's slice of the captured device stream (StartChannel
        // = real start channel; Channels = slice width). Out-of-range =
        // misconfigured slice/binding.
        if (!AudioChannelSlice.TryNormalize(StartChannel, Channels, capture.Channels,
                out int firstCh, out int width, out _))
        {
            SetHealth(EndpointHealth.Degraded(
                $"Channel slice {StartChannel}+{Channels} is past '{capture.Name}' ({capture.Channels} captured channels). " +
                "Increase the I/O endpoint channel count, then retry — do not add a second device binding."));
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            return;
        }

        var token = await sfu.MintTokenAsync(
            $"ingest:{Id}", RoomName, LiveKitGrantOptions.BridgePublisher(), Name, ct);
        string wsUrl = sfu.WebsocketUrl;

        // This is the last channel of the slice. For example, StartChannel 3 with width 2 gives
        // "ch 3-4".
        int lastCh = StartChannel + width - 1;
        SetHealth(EndpointHealth.Degraded(
            $"Publishing {capture.Name} ch {StartChannel}" + (width > 1 ? $"-{lastCh}" : "") +
            $" → {width} track{(width == 1 ? "" : "s")} in {RoomName}"));
        // IsPublishing is true only while the bridge runs. The finally block clears it on normal
        // return, failure or cancellation, so health peaks are read only during a live run.
        IsPublishing = true;
        try
        {
            await new IntercomInputBridge(_logger).RunMappedTracksAsync(
                wsUrl, token, capture, gain: 1f, StartChannel, Channels, ct);
        }
        finally
        {
            IsPublishing = false;
        }
    }

    private async Task<IAudioCaptureEndpoint?> ResolveCaptureAsync(CancellationToken ct)
    {
        // A registered capture endpoint under AudioEndpointId takes precedence over opening
        // DeviceName. If the id is set but does not resolve to a capture endpoint, this falls back
        // to an owned capture.
        if (!string.IsNullOrWhiteSpace(AudioEndpointId) &&
            _registry.GetById(AudioEndpointId) is IAudioCaptureEndpoint existing)
        {
            if (!existing.IsOpen)
            {
                // An open failure is ignored here. RunOnceAsync checks IsOpen and reports it
                // instead.
                try { await existing.OpenAsync(ct); } catch { }
            }
            _tappedCapture = existing;
            return existing;
        }

        // The owned capture is created once and reused across retries until teardown.
        if (_ownedCapture is null)
        {
            // Open enough channels on the device to cover the whole slice:
            // start channel + slice width.
            int openCount = Math.Clamp(StartChannel + Channels - 1, 1, 256);
            _ownedCapture = new LocalAudioInputEndpoint(
                Name + " capture", DeviceName, openCount,
                _loggerFactory.CreateLogger<LocalAudioInputEndpoint>());
            _ownsCapture = true;
        }
        if (!_ownedCapture.IsOpen)
            await _ownedCapture.OpenAsync(ct);
        return _ownedCapture;
    }

    private async Task TeardownCaptureAsync()
    {
        // Only a capture this endpoint created is closed. A tapped endpoint belongs to the
        // registry and is only released.
        if (_ownsCapture && _ownedCapture is not null)
        {
            try { await _ownedCapture.CloseAsync(); } catch { }
            try { await _ownedCapture.DisposeAsync(); } catch { }
        }
        _ownedCapture = null;
        _tappedCapture = null;
        _ownsCapture = false;
    }
}
