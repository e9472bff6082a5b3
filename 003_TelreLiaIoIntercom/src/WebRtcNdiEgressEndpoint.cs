/*
 * Bridges a LiveKit room to an NDI source by joining the room as a listener, turning its video and
 * audio into NDI output, and substituting frames when media stops. OpenAsync checks the NDI
 * runtime, advertises a 1280x720 sender and starts a background loop that connects, waits for the
 * room to drop and retries after a growing delay. Each subscribed video track is converted to
 * BGRA, paired with a fill or mask through the alpha compositor, fitted to the sender geometry,
 * remembered and sent. Audio tracks are copied into 16-bit PCM and sent through the same sender. A
 * lost-source pump watches the time of the last remembered frame and, after 400 ms without one,
 * emits the operator's substitute frame every 100 ms or disposes the sender. The shared sender is
 * created only in EnsureSenderAsync under _senderGate, and CloseAsync cancels the loop, waits up
 * to 4 s, disposes the sender and releases the lease.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Core.Media;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Io.Intercom;

/// <summary>
/// LiveKit ➜ headless subscriber ➜ NDI. Subscribes to a WebRTC room as a listener and
/// re-publishes its media as an NDI source.
/// </summary>
public sealed class WebRtcNdiEgressEndpoint : EndpointBase
{
    public const string ProviderTypeName = "webrtc-egress-ndi";

    private readonly IEndpointRegistry _registry;
    /// <summary>
    /// Null means no NDI runtime provider: OpenAsync then only marks the endpoint degraded, and
    /// EnsureSenderAsync returns without doing anything.
    /// </summary>
    private readonly NdiBinaryProvider? _ndi;
    /// <summary>
    /// Optional lease, acquired in OpenAsync once NDI loads and released in CloseAsync under
    /// _leaseKey.
    /// </summary>
    private readonly WebRtcSidecarLease? _lease;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly string _leaseKey;

    /// <summary>
    /// Token and task of the background RunLoopAsync; CloseAsync cancels the token and awaits the
    /// task.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    /// <summary>
    /// The one NDI sender shared by the video, audio and lost-source paths; null before the first
    /// open succeeds and after "stop" mode or CloseAsync disposes it.
    /// </summary>
    private NdiVideoSender? _sender;
    /// <summary>
    /// Geometry of the open sender, zero when there is none. Every caller passes replaceIfDifferent
    /// false, so the size a sender opens with stays fixed until that sender is disposed.
    /// </summary>
    private int _senderWidth;
    private int _senderHeight;
    /// <summary>
    /// Serialises sender creation so concurrent video, audio and lost-pump callers open at most one
    /// sender.
    /// </summary>
    private readonly SemaphoreSlim _senderGate = new(1, 1);
    /// <summary>
    /// Ticks of the last audio frame of 4 bytes or more; in "stop" mode the lost pump keeps the
    /// sender alive while this is under 400 ms old.
    /// </summary>
    private long _lastAudioUtcTicks;
    /// <summary>Combines the fill and mask video tracks into BGRA frames.</summary>
    private readonly WebRtcAlphaCompositor _alpha = new();
    /// <summary>
    /// Composed video frames in the current connection; zero selects the "waiting for WebRTC media"
    /// wording in the lost pump.
    /// </summary>
    private int _mediaFrames;

    // ---- Lost source ----
    // Disconnect detection is media staleness: once no frame arrives for 400 ms, the
    // operator's source-lost mode is applied.
    private readonly object _frameGate = new();
    /// <summary>
    /// Last composed output frame and its size, read by the lost pump to build substitute frames;
    /// guarded by _frameGate and kept across reconnects.
    /// </summary>
    private byte[]? _lastFrame;
    private int _lastW, _lastH;
    /// <summary>
    /// Zero until the first frame is remembered, which HasRecentMedia treats as no media.
    /// </summary>
    private long _lastFrameUtcTicks;

    // Operator framing: source -> output geometry. Persisted in endpoint config.
    /// <summary>Current source-lost behaviour.</summary>
    public string LostSource { get; private set; } = "holdLastFrame";
    /// <summary>How the source geometry maps onto the NDI frame.</summary>
    public string FrameFit { get; private set; } = "fill";
    /// <summary>Placement for letter/pillarbox.</summary>
    public string FrameAnchor { get; private set; } = "middle-center";

    /// <summary>True while a LiveKit room session is connected.</summary>
    public bool IsPublishing { get; private set; }

    public string RoomName { get; }
    public string WebRtcServerId { get; }
    public string NdiName { get; }
    public string AssignedNodeId { get; }
    public string ContributorSessionId { get; }
    /// <summary>
    /// Keyed presentation: frames wait for the mask track before they are emitted.
    /// </summary>
    public bool Keyed { get; }
    /// <summary>
    /// Message from the last NDI load or sender-open failure; once set, the post-connect and
    /// lost-pump health updates are skipped, and nothing in this class clears it.
    /// </summary>
    public string? NdiRuntimeFault { get; private set; }

    public override EndpointKind Kind => EndpointKind.Custom;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => ProviderTypeName;

    public WebRtcNdiEgressEndpoint(
        string name,
        string ndiName,
        string roomName,
        string webRtcServerId,
        string assignedNodeId,
        string contributorSessionId,
        IEndpointRegistry registry,
        NdiBinaryProvider? ndi,
        ILoggerFactory loggerFactory,
        WebRtcSidecarLease? lease = null,
        bool keyed = false,
        string? lostSource = null,
        string? frameFit = null,
        string? frameAnchor = null)
        : base(name)
    {
        // A blank NDI name falls back to the endpoint name.
        NdiName = string.IsNullOrWhiteSpace(ndiName) ? name : ndiName;
        RoomName = roomName;
        WebRtcServerId = webRtcServerId;
        AssignedNodeId = assignedNodeId;
        ContributorSessionId = contributorSessionId;
        Keyed = keyed;
        // A keyed WebRTC source waits for its mask track before any frame is emitted.
        if (keyed) _alpha.ExpectMask = true;
        _registry = registry;
        _ndi = ndi;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<WebRtcNdiEgressEndpoint>();
        _lease = lease;
        _leaseKey = "egress-ndi:" + name;
        // Null session or node ids are stored as empty strings; the presentation keys are added by
        // ApplyPresentation below.
        Config = new Dictionary<string, object?>
        {
            ["ndiName"] = NdiName,
            ["roomName"] = RoomName,
            ["webrtcServerId"] = WebRtcServerId,
            ["contributorSessionId"] = ContributorSessionId ?? string.Empty,
            ["assignedNodeId"] = AssignedNodeId ?? string.Empty,
            ["keyed"] = Keyed ? "true" : "false"
        };
        // Runs last so its three keys are merged on top of the base config just built.
        ApplyPresentation(lostSource, frameFit, frameAnchor);
    }

    /// <summary>Sets the source-lost mode and output framing, normalising to supported modes.</summary>
    public void ApplyPresentation(string? lostSource, string? frameFit, string? frameAnchor)
    {
        LostSource = NdiOutputPresentation.NormalizeLost(lostSource);
        FrameFit = NdiOutputPresentation.NormalizeFit(frameFit);
        FrameAnchor = NdiOutputPresentation.NormalizeAnchor(frameAnchor);
        // Builds a new dictionary and swaps it in rather than mutating Config, so a reader holding
        // the previous dictionary keeps an unchanged snapshot.
        var merged = Config.ToDictionary(kv => kv.Key, kv => kv.Value);
        merged["lostSource"] = LostSource;
        merged["frameFit"] = FrameFit;
        merged["frameAnchor"] = FrameAnchor;
        Config = merged;
    }

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // A second open is a no-op.
        if (IsOpen) return;
        // Without a provider the endpoint counts as open but degraded; no lease is taken and no
        // run loop starts, so nothing connects until it is closed and reopened.
        if (_ndi is null)
        {
            NdiRuntimeFault = NdiBinaryProvider.MissingMessage();
            SetHealth(EndpointHealth.Degraded(NdiRuntimeFault));
            IsOpen = true;
            return;
        }
        // A load failure takes the same path, using the generic missing message when no error text
        // is returned.
        if (!_ndi.TryLoad(out _, out _, out var loadError))
        {
            NdiRuntimeFault = loadError ?? NdiBinaryProvider.MissingMessage();
            SetHealth(EndpointHealth.Degraded(NdiRuntimeFault));
            IsOpen = true;
            return;
        }
        IsOpen = true;
        _lease?.Acquire(_leaseKey);

        // Advertise before LiveKit media arrives (black until then).
        try
        {
            // Advertises at 1280x720 right away. EnsureSenderAsync records its own open failures
            // in NdiRuntimeFault, so this check only covers a missing sender with no recorded
            // fault.
            await EnsureSenderAsync(1280, 720, false, ct);
            if (_sender is null && string.IsNullOrWhiteSpace(NdiRuntimeFault))
                NdiRuntimeFault = $"NDI '{NdiName}' could not advertise on this ShowServer.";
            // Health stays Degraded even when advertising succeeds; only real frames make it
            // Healthy.
            SetHealth(EndpointHealth.Degraded(NdiRuntimeFault
                ?? $"NDI '{NdiName}' advertised (black) — waiting for WebRTC media"));
        }
        catch (Exception ex)
        {
            // Reached by exceptions EnsureSenderAsync does not catch, such as cancellation while
            // waiting on the gate.
            NdiRuntimeFault = $"NDI sender failed on ShowServer: {ex.Message}";
            SetHealth(EndpointHealth.Degraded(NdiRuntimeFault));
        }

        // The loop starts even when advertising failed, so later frames and audio can try to open
        // the sender again.
        _runCts = new CancellationTokenSource();
        _runTask = Task.Run(() => RunLoopAsync(_runCts.Token), _runCts.Token);
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancelling also ends RunOnceAsync's wait for a drop and, through the linked token, every
        // pump started for the connection.
        try { _runCts?.Cancel(); } catch { }
        if (_runTask is not null)
        {
            // Waits at most 4 s; a timeout or a faulted loop is ignored and the sender is disposed
            // regardless.
            try { await _runTask.WaitAsync(TimeSpan.FromSeconds(4), ct); }
            catch { /* best-effort */ }
        }
        await DisposeSenderAsync();
        IsOpen = false;
        IsPublishing = false;
        _lease?.Release(_leaseKey);
        SetHealth(EndpointHealth.Offline());
    }

    public override async ValueTask DisposeAsync()
    {
        await CloseAsync();
    }

    /// <summary>
    /// Each failure raises the delay by 3 s, capped at 30 s (3, 6, 9, … 30 from the tenth failure).
    /// attempt is never reset, so after ten failures every later retry waits 30 s.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Retry with backoff so the endpoint recovers when the connection drops.
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Returns normally when the server is unavailable, after its own 5 s wait, so the
                // loop retries without raising attempt.
                await RunOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only our own cancellation exits; any other cancellation falls through to the
                // retry path below.
                break;
            }
            catch (Exception ex)
            {
                IsPublishing = false;
                attempt++;
                var delay = TimeSpan.FromSeconds(Math.Min(30, 3 * attempt));
                SetHealth(EndpointHealth.Degraded($"{ex.Message} — retry in {(int)delay.TotalSeconds}s"));
                _logger.LogWarning(ex, "NDI egress '{Name}' failed; retrying", Name);
                // Cancellation during the backoff ends the loop.
                try { await Task.Delay(delay, ct); }
                catch { break; }
            }
        }
    }

    /// <summary>
    /// Connect to the local LiveKit server, subscribe to the room's video + audio as a
    /// headless listener, and bridge frames into the NDI sender. Throws when the room drops
    /// so the caller reconnects.
    /// </summary>
    private async Task RunOnceAsync(CancellationToken ct)
    {
        // New connection: reset the media frame count.
        Interlocked.Exchange(ref _mediaFrames, 0);

        // Prefers the configured server id and falls back as ResolveServer describes.
        var server = ResolveServer();
        if (server is null)
        {
            SetHealth(EndpointHealth.Degraded($"WebRTC server '{WebRtcServerId}' is not available"));
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            return;
        }

        // Tries to start the server unless it is already running or degraded, then re-checks
        // before connecting.
        if (server.Manager.Status is not (LiveKitStatus.Running or LiveKitStatus.Degraded))
            await server.EnsureRunningAsync(ct);
        if (server.Manager.Status is not (LiveKitStatus.Running or LiveKitStatus.Degraded))
        {
            SetHealth(EndpointHealth.Degraded(server.Manager.StatusMessage ?? "LiveKit server is not running"));
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            return;
        }

        if (_ndi is null)
        {
            SetHealth(EndpointHealth.Degraded(NdiBinaryProvider.MissingMessage()));
            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            return;
        }

        // Listener token valid for 12 hours, with attributes marking this participant as an NDI
        // egress.
        var identity = "egress:" + Id;
        var token = server.Tokens.GenerateToken(
            identity,
            RoomName,
            LiveKitGrantOptions.Listener(),
            NdiName,
            TimeSpan.FromHours(12),
            attributes: new Dictionary<string, string>
            {
                ["bps.egress"] = "1",
                ["bps.egress.kind"] = "ndi"
            });
        // Connects over plain WebSocket to the server's HTTP port on the loopback address.
        var url = $"ws://127.0.0.1:{server.HttpPort}";

        // Linked to ct and cancelled in the finally below, so the track consumers, lost pump and
        // re-demand loop of this connection all stop before the next reconnect.
        using var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pump = pumpCts.Token;

        var room = new Room();
        // A drop only counts after the room was actually connected.
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var latch = new LiveKitConnectDropLatch();
        void CheckRoomDropped()
        {
            if (latch.IsDrop(disconnected: true) && !room.IsConnected) dropped.TrySetResult();
        }
        // Skips loop-identity participants, demands the publication, and starts one consumer per
        // subscribed video or audio track.
        room.TrackSubscribed += (_, e) =>
        {
            if (LiveKitHeadlessSubscribe.IsLoopIdentity(e.Participant?.Identity)) return;
            LiveKitHeadlessSubscribe.Demand(e.Publication, true, true);
            if (e.Track is RemoteVideoTrack video)
            {
                var trackName = e.Publication?.Name ?? e.Track.Name ?? string.Empty;
                var isMask = WebRtcAlpha.IsMaskTrack(trackName);
                // Once any mask track appears, the compositor waits for masks even on an unkeyed
                // endpoint, and health reports the output as keyed.
                if (isMask) _alpha.ExpectMask = true;
                // Fire-and-forget; the consumer ends when pump is cancelled or its stream fails.
                _ = Task.Run(() => ConsumeVideoAsync(video, e.Publication, isMask, pump), pump);
            }
            else if (e.Track is RemoteAudioTrack audio)
            {
                _ = Task.Run(() => ConsumeAudioAsync(audio, pump), pump);
            }
        };
        // Demands tracks as soon as they are published so they are requested without waiting for
        // the 15 s re-demand.
        room.TrackPublished += (_, e) =>
        {
            if (LiveKitHeadlessSubscribe.IsLoopIdentity(e.Participant?.Identity)) return;
            LiveKitHeadlessSubscribe.Demand(e.Publication, true, true);
        };
        room.Disconnected += (_, _) => CheckRoomDropped();
        // A connected state arms the latch; other states go to IsDrop, with disconnected true only
        // for ConnDisconnected, and count only while the room reports not connected.
        room.ConnectionStateChanged += (_, state) =>
        {
            if (state is ConnectionState.ConnConnected) latch.MarkConnected();
            else if (latch.IsDrop(disconnected: state is ConnectionState.ConnDisconnected)
                     && !room.IsConnected)
                dropped.TrySetResult();
        };

        try
        {
            await room.ConnectAsync(url, token, new RoomOptions
            {
                AutoSubscribe = true,
                AdaptiveStream = false,
                Dynacast = false
            });

            // ConnectAsync returning without a live connection is treated as a failure, which
            // RunLoopAsync retries with backoff.
            if (room.IsConnected) latch.MarkConnected();
            else throw new InvalidOperationException($"NDI egress '{NdiName}' did not connect to {RoomName}");
        }
        catch
        {
            // Stops any consumers already started by early subscriptions and disconnects before
            // rethrowing.
            try { pumpCts.Cancel(); } catch { }
            try { await room.DisconnectAsync(); } catch { }
            throw;
        }

        // Demands every track already in the room after joining.
        LiveKitHeadlessSubscribe.DemandAll(room, true, true);
        IsPublishing = true;
        // Reopens the sender at 1280x720 if "stop" mode or a failure left none; otherwise a no-op.
        await EnsureSenderAsync(1280, 720, replaceIfDifferent: false, ct);
        if (_sender is not null && string.IsNullOrWhiteSpace(NdiRuntimeFault))
            SetHealth(EndpointHealth.Degraded($"NDI '{NdiName}' advertised (black) — waiting for WebRTC media"));
        _logger.LogInformation("NDI egress '{Name}' subscribed to {Room} as {Identity}", Name, RoomName, identity);

        // One lost-source pump per connection, stopped by pump.
        _ = Task.Run(() => LostPumpAsync(pump), pump);
        // Re-demand all tracks periodically while connected.
        _ = Task.Run(async () =>
        {
            try
            {
                // Re-demands every 15 s until the room drops or the connection is cancelled.
                while (!pump.IsCancellationRequested && !dropped.Task.IsCompleted)
                {
                    await Task.Delay(TimeSpan.FromSeconds(15), pump);
                    LiveKitHeadlessSubscribe.DemandAll(room, true, true);
                }
            }
            catch (OperationCanceledException) { /* shutting down */ }
        }, pump);

        try
        {
            // Waits for a drop or for shutdown. Cancellation surfaces as
            // OperationCanceledException, which RunLoopAsync turns into an exit; a drop throws so
            // RunLoopAsync reconnects after backoff.
            await dropped.Task.WaitAsync(ct);
            if (!ct.IsCancellationRequested)
                throw new InvalidOperationException($"NDI egress '{NdiName}' LiveKit room dropped");
        }
        finally
        {
            // Always runs, so a drop or cancellation stops this connection's pumps, clears
            // IsPublishing and leaves the room.
            try { pumpCts.Cancel(); } catch { }
            IsPublishing = false;
            try { await room.DisconnectAsync(); } catch { }
        }
    }

    private async Task ConsumeVideoAsync(
        RemoteVideoTrack track, RemoteTrackPublication? publication, bool isMask, CancellationToken ct)
    {
        try
        {
            await using var videoStream = new VideoStream(track, null, 0);
            int emptyRejects = 0;
            await foreach (var e in videoStream.WithCancellation(ct))
            {
                var frame = e.Frame;
                // Unusable sizes are skipped; on rejects 1, 30, 60 and so on it logs and
                // re-demands the program layer.
                if (!IntercomSourceVideoSize.IsUsableDecodedFrame(frame.Width, frame.Height))
                {
                    // Log and re-demand the program layer on the first and every 30th unusable frame.
                    if (++emptyRejects == 1 || emptyRejects % 30 == 0)
                    {
                        _logger.LogInformation(
                            "NDI egress '{Name}' waiting for program layer (got {W}x{H})",
                            NdiName, frame.Width, frame.Height);
                        LiveKitHeadlessSubscribe.DemandProgramLayer(publication);
                    }
                    continue;
                }
                // Uses BGRA data directly and converts any other buffer type.
                var bgra = frame.Type == VideoBufferType.Bgra
                    ? frame.DataBytes
                    : frame.Convert(VideoBufferType.Bgra).DataBytes;
                // Yields a composed buffer (loaned, w, h) only when the fill/mask pairing it needs
                // is complete; false means the other track of the pair is missing, and health
                // names it.
                if (!_alpha.TryPush(isMask, bgra, frame.Width, frame.Height, out var loaned, out var w, out var h))
                {
                    SetHealth(EndpointHealth.Degraded(isMask
                        ? $"NDI '{NdiName}' waiting for fill track"
                        : $"NDI '{NdiName}' waiting for mask track"));
                    continue;
                }

                // Count every real frame before the advertisement.
                Interlocked.Increment(ref _mediaFrames);
                // Output size is the open sender's size, otherwise the source's. Example: with a
                // 1280x720 sender open, a 1920x1080 source is composed into 1280x720; if "stop"
                // mode disposed the sender, it reopens at 1920x1080.
                var width = _senderWidth > 0 ? _senderWidth : w;
                var height = _senderHeight > 0 ? _senderHeight : h;
                await EnsureSenderAsync(width, height, replaceIfDifferent: false, ct);
                // Re-read because EnsureSenderAsync may just have opened a sender, or failed and
                // left the size at zero, falling back to the source size.
                width = _senderWidth > 0 ? _senderWidth : w;
                height = _senderHeight > 0 ? _senderHeight : h;

                // Operator framing: source -> output geometry, honouring fill mode, anchor
                // and keyed presentation.
                var output = NdiFrameCompositor.Compose(loaned, w, h, width, height, FrameFit, FrameAnchor, Keyed);
                // Remembers the composed output rather than the source, so lost modes reuse the
                // picture at output size; this also refreshes the HasRecentMedia timestamp.
                RememberFrame(output, width, height);
                // With no sender the frame is dropped but still remembered.
                _sender?.SendFrame(new CapturedFrame
                {
                    Bgra = output,
                    Width = width,
                    Height = height,
                    TimestampUtc = DateTime.UtcNow
                });
                SetHealth(EndpointHealth.Healthy(Keyed || _alpha.ExpectMask
                    ? $"NDI '{NdiName}' {width}x{height} keyed"
                    : $"NDI '{NdiName}' {width}x{height}"));
                loaned = null;
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception ex) { _logger.LogDebug(ex, "NDI egress video consume ended"); }
    }

    /// <summary>
    /// When the source stops delivering, the chosen source-lost mode produces the output
    /// frame every 100 ms, or stops the sender.
    /// </summary>
    private async Task LostPumpAsync(CancellationToken ct)
    {
        // Starts at pump start, so before any media a fade counts from connection time.
        var lostSince = DateTime.UtcNow;
        bool wasLive = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // While media is recent, the pump only polls every 100 ms.
                if (HasRecentMedia())
                {
                    wasLive = true;
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    continue;
                }

                // On the live-to-lost transition the fade clock restarts.
                if (wasLive) { wasLive = false; lostSince = DateTime.UtcNow; }
                // Fraction of the fade elapsed, clamped to 0..1; a non-positive duration gives 1
                // at once. Example: with a 1 s fade, 250 ms after loss gives 0.25.
                var atten = NdiFrameCompositor.FadeDuration.TotalMilliseconds <= 0
                    ? 1.0
                    : Math.Clamp((DateTime.UtcNow - lostSince).TotalMilliseconds
                                 / NdiFrameCompositor.FadeDuration.TotalMilliseconds, 0.0, 1.0);

                byte[]? last; int w, h;
                // Snapshot under the lock; size falls back from the last frame to the sender size,
                // then to 1280x720.
                lock (_frameGate)
                {
                    last = _lastFrame;
                    w = _lastW > 0 ? _lastW : _senderWidth > 0 ? _senderWidth : 1280;
                    h = _lastH > 0 ? _lastH : _senderHeight > 0 ? _senderHeight : 720;
                }

                // The mode, last frame (possibly null), size and attenuation produce the
                // substitute frame.
                var frame = NdiFrameCompositor.LostFrame(LostSource, last, w, h, atten);
                // A null frame means the "stop" mode. The sender is disposed unless audio is still
                // arriving, so the source disappears from the network until EnsureSenderAsync runs
                // again.
                if (frame is null)
                {
                    // "stop" — remove the sender; a later frame brings it back.
                    if (_sender is not null
                        && DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastAudioUtcTicks) >= TimeSpan.FromMilliseconds(400).Ticks)
                        await DisposeSenderAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(NdiRuntimeFault))
                        SetHealth(EndpointHealth.Degraded($"NDI '{NdiName}' stopped — WebRTC source vacant"));
                }
                else
                {
                    // Reopens a sender if none exists, for example after switching away from
                    // "stop" mode.
                    await EnsureSenderAsync(w, h, false, ct).ConfigureAwait(false);
                    _sender?.SendFrame(new CapturedFrame
                    {
                        Bgra = frame, Width = w, Height = h, TimestampUtc = DateTime.UtcNow
                    });
                    // No frames yet in this connection reads as "advertised"; otherwise as "source
                    // lost".
                    if (string.IsNullOrWhiteSpace(NdiRuntimeFault) && _sender is not null)
                        SetHealth(EndpointHealth.Degraded(Volatile.Read(ref _mediaFrames) == 0
                            ? $"NDI '{NdiName}' advertised ({LostLabel()}) — waiting for WebRTC media"
                            : $"NDI '{NdiName}' {LostLabel()} — source lost"));
                }
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    /// <summary>True while real media arrived within the last 400 ms.</summary>
    private bool HasRecentMedia()
    {
        long t;
        lock (_frameGate) t = _lastFrameUtcTicks;
        // Zero means no frame has been remembered yet.
        if (t <= 0) return false;
        return DateTime.UtcNow - new DateTime(t, DateTimeKind.Utc) < TimeSpan.FromMilliseconds(400);
    }

    /// <summary>
    /// Stores the array reference and the current time; the lost pump later reads that same array.
    /// </summary>
    private void RememberFrame(byte[] bgra, int width, int height)
    {
        lock (_frameGate)
        {
            _lastFrame = bgra;
            _lastW = width;
            _lastH = height;
            _lastFrameUtcTicks = DateTime.UtcNow.Ticks;
        }
    }

    /// <summary>
    /// Unrecognised modes, including "holdLastFrame", map to "hold last frame".
    /// </summary>
    private string LostLabel() => LostSource switch
    {
        "stop" => "stopped",
        "black" => "black",
        "colorBars" => "color bars",
        "fadeToBlack" => "fade to black",
        _ => "hold last frame"
    };

    private async Task ConsumeAudioAsync(RemoteAudioTrack track, CancellationToken ct)
    {
        try
        {
            // Requests 48 kHz stereo, matching the rate and channel count passed to SendAudio.
            using var audioStream = new AudioStream(track, 48000, 2);
            await foreach (var e in audioStream.WithCancellation(ct))
            {
                var data = e.Frame.DataBytes;
                // Frames under 4 bytes, less than one stereo 16-bit sample pair, are ignored and
                // do not refresh the audio timestamp.
                if (data.Length >= 4)
                {
                    Interlocked.Exchange(ref _lastAudioUtcTicks, DateTime.UtcNow.Ticks);
                    // Audio alone can bring back a sender disposed by "stop" mode, using the last
                    // sender size or 1280x720.
                    await EnsureSenderAsync(
                        _senderWidth > 0 ? _senderWidth : 1280,
                        _senderHeight > 0 ? _senderHeight : 720,
                        false, ct);
                    // Bytes are copied as interleaved 16-bit samples in machine byte order; 1920
                    // bytes become 960 samples, 480 per channel.
                    var pcm = new short[data.Length / 2];
                    Buffer.BlockCopy(data, 0, pcm, 0, data.Length);
                    _sender?.SendAudio(pcm, 2, 48000);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogDebug(ex, "NDI egress audio consume ended"); }
    }

    private async Task EnsureSenderAsync(int width, int height, bool replaceIfDifferent, CancellationToken ct)
    {
        if (_ndi is null) return;
        // Non-positive sizes fall back to 1280x720.
        if (width <= 0 || height <= 0) { width = 1280; height = 720; }

        await _senderGate.WaitAsync(ct);
        try
        {
            // An open sender of the requested size is kept; an open sender of another size is kept
            // too unless replaceIfDifferent is set.
            if (_sender is not null && _senderWidth == width && _senderHeight == height) return;
            if (_sender is not null && !replaceIfDifferent) return;
            if (_sender is not null)
            {
                await DisposeSenderAsync();
            }

            // On failure the fault is recorded and _sender stays null, so the next caller tries
            // again.
            try
            {
                var sender = new NdiVideoSender(_ndi, NdiName, width, height, 30,
                    _loggerFactory.CreateLogger<NdiVideoSender>());
                await sender.OpenAsync(ct);
                // Fields are set only after OpenAsync succeeds, so a failed open never leaves a
                // half-open sender visible.
                _sender = sender;
                _senderWidth = width;
                _senderHeight = height;
                _logger.LogInformation("NDI egress '{Name}' sender open {W}x{H}", NdiName, width, height);
            }
            catch (Exception ex)
            {
                NdiRuntimeFault = $"NDI sender failed on ShowServer: {ex.Message}";
                SetHealth(EndpointHealth.Degraded(NdiRuntimeFault));
                _logger.LogWarning(ex, "NDI sender '{Name}' could not open", NdiName);
            }
        }
        finally
        {
            _senderGate.Release();
        }
    }

    /// <summary>
    /// Clears the fields before awaiting disposal, so other paths see no sender and a zero size. It
    /// takes no gate because EnsureSenderAsync calls it while already holding the non-reentrant
    /// _senderGate.
    /// </summary>
    private async Task DisposeSenderAsync()
    {
        var s = _sender;
        _sender = null;
        _senderWidth = 0;
        _senderHeight = 0;
        if (s is not null)
        {
            try { await s.DisposeAsync(); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Tries the configured id, then the first registered "webrtc-server" provider, then a fixed
    /// default id; null when none match.
    /// </summary>
    private WebRtcServerEndpoint? ResolveServer()
    {
        if (!string.IsNullOrWhiteSpace(WebRtcServerId)
            && _registry.GetById(WebRtcServerId) is WebRtcServerEndpoint specific)
            return specific;
        return _registry.GetByProvider("webrtc-server").OfType<WebRtcServerEndpoint>().FirstOrDefault()
            ?? _registry.GetById("webrtc-server-intercom-default") as WebRtcServerEndpoint;
    }
}
