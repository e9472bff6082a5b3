/*
 * Captures video and audio from an NDI source or from a stream URL read by ffmpeg, and republishes
 * it into a LiveKit room through a publisher, keeping the newest video frame for JPEG previews.
 * OpenAsync starts a background retry loop. Each pass resolves a WebRTC server endpoint from the
 * registry, starts capture if none is running, makes sure LiveKit is up, mints a join token,
 * connects the publisher, then polls until it disconnects and tears capture down. Capture
 * callbacks forward frames to whichever publisher is current. PTZ commands go through a hold
 * watch, and a timer sends the timed-out stop. CloseAsync cancels the loop, tears down and
 * releases the sidecar lease.
 */
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Software video/audio source for the LiveKit room (NDI or URL). Video taps are
/// exposed for JPEG preview.
/// </summary>
public sealed class WebRtcIngestEndpoint : EndpointBase
{
    public const string NdiProviderType = "webrtc-ingest-ndi";
    public const string RtspProviderType = "webrtc-ingest-rtsp";
    public const string SrtProviderType = "webrtc-ingest-srt";

    private readonly string _providerType;
    private readonly string _ndiSource;
    private readonly string? _url;
    private readonly bool _listen;
    private readonly string? _passphrase;
    private readonly int? _latencyMs;
    private readonly IEndpointRegistry _registry;
    private readonly NdiBinaryProvider _ndi;
    private readonly NdiDiscovery _ndiDiscovery;
    private readonly FfmpegBinaryProvider _ffmpeg;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly WebRtcSidecarLease? _lease;
    /// <summary>
    /// The same key is passed to Acquire in OpenAsync and to Release in CloseAsync, so the release
    /// matches the acquire.
    /// </summary>
    private readonly string _leaseKey;

    /// <summary>
    /// The run loop and TeardownCaptureAsync set and clear these. StartCaptureAsync fills only one
    /// capture field, _ndiRecv or _ffmpegIngest, depending on IngestKind.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private WebRtcIngestPublisher? _publisher;
    private FfmpegRawIngest? _ffmpegIngest;
    private NdiFrameReceiver? _ndiRecv;
    /// <summary>
    /// Guards _lastVideo. Capture callbacks write it, while preview readers and teardown read or
    /// clear it.
    /// </summary>
    private readonly object _frameGate = new();
    private IngestVideoFrame? _lastVideo;
    /// <summary>
    /// _ptzWatchGate guards the hold timer and also serializes PTZ sends between callers and the
    /// timer callback.
    /// </summary>
    private readonly PtzHoldWatch _ptzHold = new();
    private readonly object _ptzWatchGate = new();
    private Timer? _ptzWatch;

    public override EndpointKind Kind => EndpointKind.Bridge;
    public override EndpointDirection Direction => EndpointDirection.SourceOutput;
    public override string ProviderType => _providerType;

    public string IngestKind { get; }
    public string AssignedNodeId { get; }
    public string RoomName { get; }
    public string WebRtcServerId { get; }
    public string SourceLabel { get; }
    public bool IsPublishing { get; private set; }
    /// <summary>
    /// Values set in this class are idle, listening, connecting, connected and error.
    /// </summary>
    public string ConnectionStatus { get; private set; } = "idle";

    /// <summary>True when SRT capture runs in listener mode and waits for an incoming caller.</summary>
    public bool Listen { get; }

    public int? LatencyMs { get; }

    /// <summary>True when a video frame has been received since capture started.</summary>
    public bool HasRecentVideoFrame
    {
        get
        {
            lock (_frameGate) return _lastVideo is not null;
        }
    }

    /// <summary>
    /// Counts every video frame delivered by capture, including frames that arrive before a
    /// publisher exists. Only CloseAsync resets it, so the count carries across reconnect passes.
    /// </summary>
    public int FramesPublished { get; private set; }

    public PtzCapability? Ptz { get; private set; }

    public WebRtcIngestEndpoint(
        string name,
        string providerType,
        string ingestKind,
        string ndiSource,
        string? url,
        string roomName,
        string webRtcServerId,
        string assignedNodeId,
        IEndpointRegistry registry,
        NdiBinaryProvider ndi,
        NdiDiscovery ndiDiscovery,
        FfmpegBinaryProvider ffmpeg,
        ILoggerFactory loggerFactory,
        WebRtcSidecarLease? sidecarLease = null,
        bool listen = false,
        string? passphrase = null,
        int? latencyMs = null) : base(name)
    {
        _providerType = providerType;
        IngestKind = ingestKind;
        _ndiSource = ndiSource;
        _url = url;
        _listen = listen;
        // A blank passphrase becomes null. A latency that is null, zero or negative also becomes
        // null, so 0 ms shows as 0 in Config and is not passed to the SRT URL builder.
        _passphrase = string.IsNullOrWhiteSpace(passphrase) ? null : passphrase;
        _latencyMs = latencyMs is > 0 ? latencyMs : null;
        Listen = _listen;
        LatencyMs = _latencyMs;
        RoomName = roomName;
        WebRtcServerId = webRtcServerId;
        AssignedNodeId = assignedNodeId;
        _registry = registry;
        _ndi = ndi;
        _ndiDiscovery = ndiDiscovery;
        _ffmpeg = ffmpeg;
        _loggerFactory = loggerFactory;
        _lease = sidecarLease;
        _leaseKey = "ingest:" + name;
        _logger = loggerFactory.CreateLogger<WebRtcIngestEndpoint>();
        // NDI ingests are labelled by source name, or by endpoint name when the source is null.
        // Other kinds use the URL after StreamUrl.Redact, the same form stored in Config.
        SourceLabel = ingestKind == "ndi" ? (ndiSource ?? name) : TelreLia.Io.Media.Ingest.StreamUrl.Redact(url ?? "");
        ConnectionStatus = "idle";

        Config = new Dictionary<string, object?>
        {
            ["kind"] = ingestKind,
            ["ndiSource"] = ndiSource ?? "",
            ["url"] = TelreLia.Io.Media.Ingest.StreamUrl.Redact(url ?? ""),
            ["roomName"] = roomName,
            ["webrtcServerId"] = webRtcServerId,
            ["assignedNodeId"] = assignedNodeId ?? "",
            ["listen"] = _listen,
            ["latencyMs"] = _latencyMs ?? 0,
            ["connectionStatus"] = ConnectionStatus,
        };
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        // A second open is a no-op while the endpoint is already open.
        if (IsOpen) return Task.CompletedTask;
        IsOpen = true;
        _lease?.Acquire(_leaseKey);
        SetHealth(EndpointHealth.Degraded("Starting ingest…"));
        _runCts = new CancellationTokenSource();
        // The loop runs on the thread pool under its own token, so the ct given to OpenAsync does
        // not stop it; only CloseAsync does.
        _runTask = Task.Run(() => RunLoopAsync(_runCts.Token), _runCts.Token);
        return Task.CompletedTask;
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancellation errors are swallowed so close always goes on to teardown.
        try { _runCts?.Cancel(); } catch { }
        if (_runTask is not null)
        {
            // Waits at most four seconds for the loop. A timeout or loop failure is ignored, and
            // teardown runs even if the loop is still going.
            try { await _runTask.WaitAsync(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false); }
            catch { }
        }
        await TeardownCaptureAsync().ConfigureAwait(false);
        IsOpen = false;
        IsPublishing = false;
        ConnectionStatus = "idle";
        FramesPublished = 0;
        Ptz = null;
        _lease?.Release(_leaseKey);
        SetHealth(EndpointHealth.Offline());
    }

    public override async ValueTask DisposeAsync()
        => await CloseAsync().ConfigureAwait(false);

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // attempt grows only on failure and is never reset. The delay is 3 s times attempt, capped
        // at 30 s: attempt 1 waits 3 s, attempt 4 waits 12 s, and attempt 10 and later wait 30 s.
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                IsPublishing = false;
                attempt++;
                var wait = TimeSpan.FromSeconds(Math.Min(30, 3 * attempt));
                SetHealth(EndpointHealth.Degraded($"{ex.Message} — retry in {wait.TotalSeconds:0}s"));
                _logger.LogWarning(ex, "Ingest '{Name}' failed; retrying", Name);
                // If the delay is cancelled by close, the loop exits instead of retrying.
                try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    /// <summary>Re-encode the last tapped video frame as JPEG for review thumbnails.</summary>
    public byte[]? TryEncodeThumb(int maxWidth = 640, int quality = 55)
    {
        // Encodes from a private copy, so a new frame arriving during encoding cannot change the
        // pixels.
        var copy = TryCopyLastFrame();
        if (copy is null) return null;
        return BgraJpegThumbnail.Encode(copy.Bgra, copy.Width, copy.Height, maxWidth, quality);
    }

    public IngestVideoFrame? TryCopyLastFrame()
    {
        IngestVideoFrame? frame;
        // Only the reference is read under the lock. The pixel copy is made afterwards, and the
        // with-expression returns a new record holding the fresh buffer.
        lock (_frameGate) frame = _lastVideo;
        if (frame is null) return null;
        var bgra = new byte[frame.Bgra.Length];
        Buffer.BlockCopy(frame.Bgra, 0, bgra, 0, frame.Bgra.Length);
        return frame with { Bgra = bgra };
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var server = ResolveServer();
        // A missing server is not counted as a failure. The pass waits 5 s and returns, and the
        // loop simply calls again.
        if (server is null)
        {
            SetHealth(EndpointHealth.Degraded($"WebRTC server '{WebRtcServerId}' is not available"));
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            return;
        }

        // Capture starts before the LiveKit check, so the JPEG tap can be live while the server is
        // down. Capture then stays across passes until teardown.
        if (_ndiRecv is null && _ffmpegIngest is null)
        {
            SetHealth(EndpointHealth.Degraded("Connecting capture…"));
            await StartCaptureAsync(ct).ConfigureAwait(false);
        }

        if (server.Manager.Status is not (LiveKitStatus.Running or LiveKitStatus.Adopted))
            await server.EnsureRunningAsync(ct).ConfigureAwait(false);

        // Checked again after EnsureRunningAsync. If still not running, the pass waits 5 s and
        // returns, noting in health whether a preview frame exists.
        if (server.Manager.Status is not (LiveKitStatus.Running or LiveKitStatus.Adopted))
        {
            var frameOk = _lastVideo is not null;
            SetHealth(EndpointHealth.Degraded((server.Manager.StatusMessage ?? "LiveKit server is not running") + (frameOk ? " · JPEG tap live" : "")));
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            return;
        }

        // Built from Id, so every reconnect joins as the same participant identity.
        var identity = "ingest:" + Id;
        RefreshPtz();
        var metadata = new Dictionary<string, string>
        {
            ["bps.ingest"] = "1",
            ["bps.ingest.kind"] = IngestKind,
            ["bps.bridge"] = "1",
        };
        // The PTZ attribute reflects capability at join time only.
        if (Ptz is not null) metadata["bps.ptz"] = "1";
        var token = server.Tokens.GenerateToken(
            identity,
            RoomName,
            LiveKitGrantOptions.BridgePublisher(),
            name: Name,
            ttl: TimeSpan.FromHours(12),
            attributes: metadata);
        // The publisher joins the server over loopback on its HTTP port.
        var url = $"ws://127.0.0.1:{server.HttpPort}";

        _publisher = new WebRtcIngestPublisher(RoomName, identity, _logger);
        try
        {
            await _publisher.ConnectAsync(url, token, ct).ConfigureAwait(false);
        }
        catch
        {
            // A publisher whose join failed is released here; the capture stays for the next pass.
            var failed = _publisher; _publisher = null;
            if (failed is not null) { try { await failed.DisposeAsync().ConfigureAwait(false); } catch { } }
            throw;
        }
        IsPublishing = true;
        SetHealth(EndpointHealth.Healthy($"Publishing {SourceLabel} → {RoomName}"));
        _logger.LogInformation("Ingest '{Name}' publishing {Kind} '{Source}' into {Room} on {Server}",
            Name, IngestKind, SourceLabel, RoomName, server.Name);

        try
        {
            // Polls once a second, refreshing PTZ capability, until close or until the publisher
            // reports a disconnect.
            while (!ct.IsCancellationRequested && _publisher.IsConnected)
            {
                RefreshPtz();
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            IsPublishing = false;
            // Runs on disconnect, cancellation or error, so the next pass restarts capture and the
            // publisher from scratch.
            await TeardownCaptureAsync().ConfigureAwait(false);
        }
    }

    private async Task StartCaptureAsync(CancellationToken ct)
    {
        if (IngestKind == "ndi")
        {
            if (_ndi is null || _ndiDiscovery is null)
                throw new InvalidOperationException(NdiBinaryProvider.MissingMessage());
            if (string.IsNullOrWhiteSpace(_ndiSource))
                throw new InvalidOperationException("NDI ingest requires a source name");

            var recv = new NdiFrameReceiver(_ndi, _ndiDiscovery, _ndiSource,
                _loggerFactory.CreateLogger<NdiFrameReceiver>());
            recv.VideoReceived += OnVideo;
            recv.AudioReceived += OnAudio;
            recv.Faulted += msg =>
            {
                ConnectionStatus = "error";
                SetHealth(EndpointHealth.Degraded(msg));
            };
            await recv.StartAsync(ct).ConfigureAwait(false);
            _ndiRecv = recv;
            // The receiver is stored before probing, because RefreshPtz reads capability from
            // _ndiRecv.
            await ProbePtzAsync(ct).ConfigureAwait(false);
            return;
        }

        var ffmpegPath = _ffmpeg?.ResolvePath()
                         ?? throw new InvalidOperationException(FfmpegBinaryProvider.MissingMessage());
        if (string.IsNullOrWhiteSpace(_url) || !StreamUrl.IsSupported(_url))
            throw new InvalidOperationException("URL ingest requires an rtsp, rtsps, rtmp, rtmps, or srt URL");

        var url = _url;
        // SRT is recognised either by the ingest kind or by the URL itself. The builder folds
        // listener mode, passphrase and latency into the URL that ffmpeg receives.
        var isSrt = IngestKind == "srt" || StreamUrl.IsSrt(url);
        if (isSrt)
            url = StreamUrl.BuildSrtIngestUrl(url, _listen, _passphrase, _latencyMs);

        var ingest = new FfmpegRawIngest(
            ffmpegPath,
            url,
            _loggerFactory.CreateLogger<FfmpegRawIngest>());
        ingest.VideoReceived += OnVideo;
        ingest.AudioReceived += OnAudio;
        ingest.Faulted += msg =>
        {
            ConnectionStatus = "error";
            SetHealth(EndpointHealth.Degraded(msg));
        };

        // In listener mode StartAsync does not wait for video, because no caller may have
        // connected yet. Other modes use StartAsync's default.
        if (_listen && isSrt)
        {
            ConnectionStatus = "listening";
            SetHealth(EndpointHealth.Degraded($"Listening for SRT caller on {StreamUrl.Redact(url)}…"));
            await ingest.StartAsync(ct, waitForVideo: false).ConfigureAwait(false);
        }
        else
        {
            ConnectionStatus = "connecting";
            await ingest.StartAsync(ct).ConfigureAwait(false);
        }

        // Stored only after StartAsync returns, so a start that throws leaves both capture fields
        // null and the next pass tries capture again.
        _ffmpegIngest = ingest;
    }

    /// <summary>
    /// Runs on capture callbacks. Frames received before the publisher connects only update the
    /// preview frame. The first frame since open sets the status to connected and health to live.
    /// </summary>
    private void OnVideo(IngestVideoFrame frame)
    {
        lock (_frameGate) _lastVideo = frame;
        FramesPublished++;
        _publisher?.SubmitVideo(frame);
        if (FramesPublished == 1)
        {
            ConnectionStatus = "connected";
            SetHealth(EndpointHealth.Healthy($"Live {SourceLabel}"));
        }
    }

    /// <summary>
    /// Audio arriving while no publisher exists is dropped.
    /// </summary>
    private void OnAudio(IngestAudioFrame frame) => _publisher?.SubmitAudio(frame);

    private async Task TeardownCaptureAsync()
    {
        // The PTZ stop is sent first, while the NDI receiver still exists. The publisher is
        // disposed before the capture sources, and each disposal is isolated so one failure cannot
        // skip the rest.
        StopPtzWatch(sendStop: true);
        lock (_frameGate) _lastVideo = null;
        var p = _publisher; _publisher = null;
        if (p is not null) { try { await p.DisposeAsync().ConfigureAwait(false); } catch { } }
        var r = _ndiRecv; _ndiRecv = null;
        if (r is not null) { try { await r.DisposeAsync().ConfigureAwait(false); } catch { } }
        var f = _ffmpegIngest; _ffmpegIngest = null;
        if (f is not null) { try { await f.DisposeAsync().ConfigureAwait(false); } catch { } }
    }

    public (bool Ok, bool Supported, string? Message) TryPtz(PtzCommand? cmd)
    {
        cmd ??= new PtzCommand();

        RefreshPtz();
        // Only NDI ingests whose receiver reports PTZ support accept commands.
        if (_ndiRecv is null || Ptz is null) return (false, false, "source does not support PTZ");

        var effective = _ptzHold.Accept(cmd, DateTimeOffset.UtcNow);
        // Any non-stop motion starts the watch timer, so a held motion is stopped when the hold
        // watch reports a timeout.
        if (!PtzMotion.IsStop(effective)) EnsurePtzWatch();

        return ApplyNdiPtz(effective);
    }

    private (bool Ok, bool Supported, string? Message) ApplyNdiPtz(PtzCommand cmd)
    {
        NdiFrameReceiver? recv;
        PtzCapability? caps;
        // Caller threads and the timer callback both send through here, so the lock keeps their
        // commands from interleaving.
        lock (_ptzWatchGate)
        {
            recv = _ndiRecv;
            caps = Ptz;
            if (recv is null || caps is null)
                return (false, false, "source does not support PTZ");

            if (PtzMotion.IsStop(cmd))
            {
                // The non-short-circuit | sends the zoom stop even when the pan/tilt stop fails.
                // The result is true if either one succeeded.
                var stopped = recv.TryPtzPanTilt(0, 0, speed: true)
                              | recv.TryPtzZoom(0, speed: true);
                return (stopped, true, stopped ? null : "PTZ stop failed");
            }

            var ok = true;
            if (cmd.PanBy is not null || cmd.TiltBy is not null)
            {
                // Axes the camera lacks are sent as 0. If neither pan nor tilt is supported,
                // nothing is sent and ok stays true.
                var (pan, tilt) = PtzMotion.PanTiltSpeed(cmd);
                if (caps.Pan || caps.Tilt)
                    ok &= recv.TryPtzPanTilt(caps.Pan ? pan : 0f, caps.Tilt ? tilt : 0f, speed: true);
            }

            // An absolute ZoomTo takes precedence over ZoomBy and is sent with speed false, while
            // ZoomBy is sent as a clamped speed.
            if (cmd.ZoomTo is { } zt)
            {
                if (caps.Zoom)
                    ok &= recv.TryPtzZoom(PtzMotion.ClampZoomAbs(zt), speed: false);
            }
            else if (cmd.ZoomBy is { } zb && caps.Zoom)
            {
                ok &= recv.TryPtzZoom(PtzMotion.ClampSpeed(zb), speed: true);
            }

            return (ok, true, ok ? null : "PTZ command failed");
        }
    }

    private void EnsurePtzWatch()
    {
        lock (_ptzWatchGate)
        {
            // At most one timer exists. It fires every WatchPeriod until StopPtzWatch disposes it.
            if (_ptzWatch is not null) return;
            _ptzWatch = new Timer(
                _ =>
                {
                    if (!_ptzHold.TryTimeout(DateTimeOffset.UtcNow, out var stop)) return;
                    // The result is ignored on the timer thread.
                    ApplyNdiPtz(stop);
                },
                null,
                PtzHoldWatch.WatchPeriod,
                PtzHoldWatch.WatchPeriod);
        }
    }

    private void StopPtzWatch(bool sendStop)
    {
        lock (_ptzWatchGate)
        {
            // The timer is disposed under the same lock EnsurePtzWatch uses, so a new timer cannot
            // be created halfway through.
            _ptzWatch?.Dispose();
            _ptzWatch = null;
        }

        _ptzHold.Reset();
        // A stop is sent only when requested and while an NDI receiver with PTZ capability still
        // exists.
        if (sendStop && _ndiRecv is not null && Ptz is not null)
            ApplyNdiPtz(new PtzCommand());
    }

    private async Task ProbePtzAsync(CancellationToken ct)
    {
        // Checks up to 8 times, 250 ms apart (about 2 s), and returns as soon as capability
        // appears. A final refresh records the last result.
        for (var i = 0; i < 8 && !ct.IsCancellationRequested; i++)
        {
            RefreshPtz();
            if (Ptz is not null) return;
            try { await Task.Delay(250, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }

        RefreshPtz();
    }

    /// <summary>
    /// Passes false when no NDI receiver exists, as with URL ingests.
    /// </summary>
    private void RefreshPtz() => Ptz = PtzCapabilityTag.FromNdi(_ndiRecv?.IsPtzSupported ?? false);

    private WebRtcServerEndpoint? ResolveServer()
    {
        // An explicitly bound server id wins when it resolves to a WebRTC server. Otherwise the
        // first webrtc-server provider is used, and then the intercom default id.
        if (!string.IsNullOrWhiteSpace(WebRtcServerId))
        {
            if (_registry.GetById(WebRtcServerId) is WebRtcServerEndpoint bound)
                return bound;
        }

        return _registry.GetByProvider("webrtc-server").OfType<WebRtcServerEndpoint>().FirstOrDefault()
               ?? _registry.GetById("webrtc-server-intercom-default") as WebRtcServerEndpoint;
    }

    public static string DefaultRoomName(string endpointId)
    {
        // Keeps letters, digits, hyphens and underscores, truncates to 40 characters, then
        // lowercases. For example, "Cam 01/Main" becomes "ingest-cam01main", and an id with no
        // kept characters becomes "ingest-source".
        var safe = new string(endpointId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        if (safe.Length == 0) safe = "source";
        if (safe.Length > 40) safe = safe[..40];
        return "ingest-" + safe.ToLowerInvariant();
    }
}
