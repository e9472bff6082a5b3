/*
 * Connects to one NDI source through a runtime library loaded at start, pulls video and audio
 * frames on a dedicated long-running loop, and publishes them through events as BGRA pictures and
 * as 48 kHz mono 16-bit PCM. StartAsync binds the native exports, initializes the library,
 * resolves the source through discovery and creates the receive handle before it launches
 * CaptureLoop. The handle in _recv is shared with the PTZ methods, RecreateRecv and DisposeAsync,
 * and every read or swap of it happens under _recvGate. After each capture the keep-alive object
 * decides whether to rebuild the handle, and the probe collects the counters that SnapshotStats
 * and the periodic debug log report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Io.Media.Senders;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Ingest;

/// <summary>Captures video and audio from a local NDI source via the runtime library.</summary>
public sealed partial class NdiFrameReceiver : IAsyncDisposable
{
    /// <summary>
    /// Sent as color_format when the receive handle is created, but EmitVideo still passes each
    /// frame's own FourCC to the converter instead of assuming this format.
    /// </summary>
    private const int ColorFormatBgra = 0;

    /// <summary>
    /// Both frame events are raised synchronously on the capture thread, so a slow handler delays
    /// the next capture call.
    /// </summary>
    public event Action<IngestVideoFrame>? VideoReceived;
    public event Action<IngestAudioFrame>? AudioReceived;
    /// <summary>
    /// Carries a message when the capture loop ends on an unexpected exception or when a reconnect
    /// attempt fails; after a failed reconnect the loop keeps running.
    /// </summary>
    public event Action<string>? Faulted;

    /// <summary>Snapshot of receive-side diagnostic counters.</summary>
    public NdiRecvStats SnapshotStats() => _probe.Snapshot(_keepAlive);

    /// <summary>
    /// Switches between decoding one frame in PreviewConvertInterval and decoding every frame; both
    /// fields are volatile, so the capture thread sees the change on its next video frame. The flag
    /// also feeds DesiredBandwidth when a non-frozen reconnect rebuilds the handle.
    /// </summary>
    public void SetPreviewOnly(bool previewOnly)
    {
        _previewOnly = previewOnly;
        _convertEvery = previewOnly ? PreviewConvertInterval : 1;
    }

    private readonly NdiBinaryProvider _provider;
    private readonly object _recvGate = new();
    /// <summary>
    /// Decides from each capture outcome whether the handle should be rebuilt, and its state is
    /// folded into SnapshotStats.
    /// </summary>
    private readonly NdiRecvKeepAlive _keepAlive = new(null);

    /// <summary>Decode every Nth video frame in preview mode (others releases immediately for sender pacing).</summary>
    public const int PreviewConvertInterval = 4;

    private readonly NdiDiscovery _discovery;
    private readonly string _sourceName;
    private readonly ILogger _logger;
    private readonly NdiRecvProbe _probe = new();
    private long _lastStatsLogMs;
    /// <summary>
    /// The default matches _previewOnly being true, so a new receiver decodes one frame in four
    /// until SetPreviewOnly(false) is called.
    /// </summary>
    private volatile int _convertEvery = PreviewConvertInterval;
    private volatile bool _previewOnly = true;
    private IntPtr _library;
    private IntPtr _recv;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Decimation counter, incremented on the capture thread and reset to zero after each reconnect
    /// attempt so that the decimation phase restarts.
    /// </summary>
    private int _videoSeq;
    /// <summary>
    /// URL of the last successful connection; it is kept when a later resolution has no URL and is
    /// reused for cached reconnects.
    /// </summary>
    private string? _lastUrl;
    private NdiInitialize? _initialize;
    private NdiRecvCreate? _recvCreate;
    private NdiRecvDestroy? _recvDestroy;
    private NdiRecvCapture? _recvCapture;
    private NdiRecvFreeVideo? _freeVideo;
    private NdiRecvFreeAudio? _freeAudio;
    private NdiRecvPtzSupported? _ptzSupported;
    private NdiRecvPtzPanTilt? _ptzPanTilt;
    private NdiRecvPtzPanTiltSpeed? _ptzPanTiltSpeed;
    private NdiRecvPtzZoom? _ptzZoom;
    private NdiRecvPtzZoomSpeed? _ptzZoomSpeed;

    /// <summary>
    /// Name actually used for the live handle, which can differ from the configured name after
    /// fuzzy matching; it stays empty until the first successful create.
    /// </summary>
    public string ConnectedSource { get; private set; } = "";

    public NdiFrameReceiver(NdiBinaryProvider provider, NdiDiscovery discovery, string sourceName, ILogger logger)
    {
        _provider = provider;
        _discovery = discovery;
        _sourceName = sourceName;
        _logger = logger;
    }

    /// <summary>
    /// Does all setup synchronously on the calling thread, including discovery waits that can total
    /// 9 s, and throws on any failure; the returned task is already complete.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Fails fast with the provider's error, or with a generic missing-library message when the
        // provider gives none.
        if (!_provider.TryLoad(out _library, out _, out var loadError) || _library == IntPtr.Zero)
            throw new InvalidOperationException(loadError ?? NdiBinaryProvider.MissingMessage());

        // The receive create entry point is bound by its exported name, NDIlib_recv_create_v3.
        TryBind("NDIlib_initialize", out _initialize);
        TryBind("NDIlib_recv_create_v3", out _recvCreate);
        TryBind("NDIlib_recv_destroy", out _recvDestroy);
        TryBind("NDIlib_recv_capture_v2", out _recvCapture);
        TryBind("NDIlib_recv_free_video_v2", out _freeVideo);
        TryBind("NDIlib_recv_free_audio_v2", out _freeAudio);
        TryBind("NDIlib_recv_ptz_is_supported", out _ptzSupported);
        TryBind("NDIlib_recv_ptz_pan_tilt", out _ptzPanTilt);
        TryBind("NDIlib_recv_ptz_pan_tilt_speed", out _ptzPanTiltSpeed);
        TryBind("NDIlib_recv_ptz_zoom", out _ptzZoom);
        TryBind("NDIlib_recv_ptz_zoom_speed", out _ptzZoomSpeed);

        // Only these four exports are required; the free and PTZ delegates may stay null, and
        // their callers check for that.
        if (_initialize == null || _recvCreate == null || _recvCapture == null || _recvDestroy == null)
            throw new InvalidOperationException("NDI receive APIs could not be resolved");

        if (!_initialize())
            throw new InvalidOperationException("NDIlib_initialize failed");

        lock (_recvGate)
        {
            // A find wait of one second routes through ResolveSource, so startup retries discovery
            // up to eight times before it throws.
            if (!TryCreateRecvUnlocked(100, TimeSpan.FromSeconds(1)))
                throw new InvalidOperationException($"NDIlib_recv_create_v3 failed for '{_sourceName}'");
            _keepAlive.NoteConnected();
        }
        _logger.LogInformation("NDI receiver connected to '{Source}'", ConnectedSource);
        // Linked so that either the caller's token or DisposeAsync stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // LongRunning hints the scheduler to give the blocking loop its own thread rather than a
        // pool thread.
        _loop = Task.Factory.StartNew(() => CaptureLoop(_cts.Token),
            _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True when the connected source advertises Pan/Tilt/Zoom and this build can drive
    /// it (i.e. libndi has the PTZ send symbols and a receiver handle is live).
    /// </summary>
    public bool IsPtzSupported
    {
        get
        {
            lock (_recvGate)
            {
                // No live handle or no PTZ export means unsupported, and a native exception is
                // also reported as false.
                if (_recv == IntPtr.Zero || _ptzSupported == null) return false;
                try { return _ptzSupported(_recv); } catch { return false; }
            }
        }
    }

    public bool TryPtzPanTilt(float pan, float tilt, bool speed)
    {
        lock (_recvGate)
        {
            if (_recv == IntPtr.Zero) return false;
            try
            {
                // speed selects the speed export over the positional one; a missing export makes
                // the null-conditional invoke yield null, which is not equal to true, so the
                // result is false.
                return speed ? _ptzPanTiltSpeed?.Invoke(_recv, pan, tilt) == true
                             : _ptzPanTilt?.Invoke(_recv, pan, tilt) == true;
            }
            catch { return false; }
        }
    }

    public bool TryPtzZoom(float zoom, bool speed)
    {
        lock (_recvGate)
        {
            if (_recv == IntPtr.Zero) return false;
            try
            {
                // Same choice and null handling as the pan/tilt call, applied to zoom.
                return speed ? _ptzZoomSpeed?.Invoke(_recv, zoom) == true
                             : _ptzZoom?.Invoke(_recv, zoom) == true;
            }
            catch { return false; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels, waits at most two seconds for the loop, then tears down the handle under the
        // gate; a timeout and any loop exception are swallowed so disposal always reaches the
        // destroy step.
        try { _cts?.Cancel(); } catch { /* ignored */ }
        if (_loop is not null)
        {
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* ignored */ }
        }
        lock (_recvGate) DestroyRecvUnlocked();
    }

    private NdiSourceInfo? ResolveSource(string wanted, int attempts = 8)
    {
        // Eight attempts listen for 2 s and then 1 s each, so an absent source gets 9 s of listing
        // waits in total before null is returned.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var wait = TimeSpan.FromSeconds(attempt == 0 ? 2 : 1);
            var match = MatchListed(wanted, wait);
            if (match is not null) return match;
        }
        return null;
    }

    private NdiSourceInfo? MatchListed(string wanted, TimeSpan wait) =>
        MatchSource(_discovery.ListSources(wait), wanted);

    /// <summary>Exact-then-fuzzy match of a wanted source against a discovered list.</summary>
    internal static NdiSourceInfo? MatchSource(IReadOnlyList<NdiSourceInfo> sources, string wanted)
    {
        // A blank name or an empty list short-circuits to null.
        if (string.IsNullOrWhiteSpace(wanted) || sources.Count == 0) return null;
        var exact = sources.FirstOrDefault(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        // In the fuzzy pass both names are normalized, and a candidate matches when either name
        // contains the other; with several near matches, the first in list order wins.
        var needle = NormalizeSourceName(wanted);
        return sources.FirstOrDefault(s =>
        {
            var cand = NormalizeSourceName(s.Name);
            return cand == needle || cand.Contains(needle, StringComparison.Ordinal)
                                   || needle.Contains(cand, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Runs only on the capture thread until cancellation; each pass captures one item, frees it,
    /// and lets the keep-alive decide on a rebuild from what arrived.
    /// </summary>
    private void CaptureLoop(CancellationToken ct)
    {
        const int FrameTypeNone = 0;
        const int ReceiveFrameTypeVideo = 1;
        const int ReceiveFrameTypeAudio = 2;
        const int FrameTypeError = 4;
        const int FrameTypeStatusChange = 100;

        // Frame structs are reused across passes and filled by reference; the loop frees only the
        // frame that matches the returned type.
        var video = default(NdiVideoFrameV2);
        var audio = default(NdiAudioFrameV2);
        // Drives both the stats log interval and the microsecond timestamps on emitted video.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                IntPtr recvSnap;
                NdiRecvCapture? captureFn;
                // The handle and the capture delegate are read under the gate, but the capture
                // itself runs outside it, so PTZ calls are not blocked for the 250 ms capture
                // timeout.
                lock (_recvGate)
                {
                    recvSnap = _recv;
                    captureFn = _recvCapture;
                }
                if (recvSnap == IntPtr.Zero || captureFn == null)
                {
                    // With no handle, the keep-alive is fed an error outcome; if it declines a
                    // rebuild, the loop sleeps 50 ms and wakes early on cancellation.
                    if (_keepAlive.ShouldReconnect(FrameTypeError))
                        RecreateRecv("recv missing", ct);
                    else
                        ct.WaitHandle.WaitOne(50);
                    continue;
                }
                // Blocks for up to 250 ms, and no metadata is requested.
                var frameType = captureFn(recvSnap, ref video, ref audio, IntPtr.Zero, 250);
                // Count every capture return, including timeouts.
                _probe.NoteFrameType(frameType);
                if (frameType == ReceiveFrameTypeVideo)
                {
                    VideoEmit emitted;
                    // The frame is freed in finally, so an exception in conversion or in a handler
                    // still returns it before the loop exits.
                    try { emitted = EmitVideo(video, sw); }
                    finally { _freeVideo?.Invoke(recvSnap, ref video); }
                    // A frame that could not be converted counts as no picture for the
                    // stale-stream check; skipped and emitted frames are checked for freezing.
                    if (emitted == VideoEmit.Emitted)
                    {
                        if (_keepAlive.ShouldReconnectFrozen())
                            RecreateRecv("frozen video", ct);
                    }
                    else if (emitted == VideoEmit.Failed)
                    {
                        // A failed conversion is reported as a no-frame outcome, the same as a
                        // timeout.
                        if (_keepAlive.ShouldReconnect(FrameTypeNone))
                            RecreateRecv("stale video (convert)", ct);
                    }
                    else
                    {
                        if (_keepAlive.ShouldReconnectFrozen())
                            RecreateRecv("frozen video", ct);
                    }
                }
                else if (frameType == ReceiveFrameTypeAudio)
                {
                    try { EmitAudio(audio); }
                    finally { _freeAudio?.Invoke(recvSnap, ref audio); }
                    // Audio outcomes also go to the stale check, so audio that arrives without
                    // video can trigger a rebuild labelled as audio only.
                    if (_keepAlive.ShouldReconnect(frameType))
                        RecreateRecv("stale video (audio only)", ct);
                }
                else if (_keepAlive.ShouldReconnect(frameType == FrameTypeStatusChange ? FrameTypeNone : frameType))
                {
                    // A status change was passed to the keep-alive as a no-frame outcome; only
                    // this reason string keeps it distinct from a plain timeout.
                    var reason = frameType switch
                    {
                        FrameTypeStatusChange => "stale video (status-change only)",
                        FrameTypeError => "recv error",
                        _ => "stale video",
                    };
                    RecreateRecv(reason, ct);
                }
                // Called on every pass, timeouts included, so the log interval advances even when
                // no frames arrive.
                MaybeLogRecvStats(sw);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good, and nothing here restarts it.
            _logger.LogWarning(ex, "NDI capture loop ended");
            Faulted?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Called only from the capture loop, so rebuilds never overlap one another.
    /// </summary>
    private void RecreateRecv(string reason, CancellationToken ct)
    {
        // Cancellation is checked here and again inside the gate, because waiting for the lock can
        // outlast a dispose request.
        if (ct.IsCancellationRequested) return;
        _probe.NoteReconnect(reason);
        // Taken before the rebuild, so both log lines describe the stream that was abandoned.
        var statsBefore = SnapshotStats();
        lock (_recvGate)
        {
            if (ct.IsCancellationRequested) return;
            // A frozen source gets an aggressive retry: destroy the handle first, give the
            // sender time to see it go, then rebuild at full bandwidth with a fresh lookup.
            var aggressive = reason.Contains("frozen", StringComparison.OrdinalIgnoreCase);
            // A frozen rebuild uses the same fixed bandwidth value as StartAsync; other rebuilds
            // ask the keep-alive, passing the current preview flag.
            var bandwidth = aggressive ? 100 : _keepAlive.DesiredBandwidth(_previewOnly);
            if (aggressive)
            {
                DestroyRecvUnlocked();
                ct.WaitHandle.WaitOne(150);
            }
            // The non-frozen path first reconnects by the cached name and URL with no discovery;
            // the frozen path goes straight to a single 200 ms listing.
            var ok = aggressive
                ? TryCreateRecvUnlocked(bandwidth, TimeSpan.FromMilliseconds(200))
                : TryCreateRecvUnlocked(bandwidth, TimeSpan.Zero, useCached: true);
            // Either path gets one more 200 ms listing attempt if the first create failed.
            if (!ok)
                ok = TryCreateRecvUnlocked(bandwidth, TimeSpan.FromMilliseconds(200));
            // Reset whether or not the create succeeded, so with an interval of 4 the fourth video
            // frame after a reconnect is the first one converted.
            Interlocked.Exchange(ref _videoSeq, 0);
            if (!ok)
            {
                // A failed rebuild leaves _recv zero, so the next loop pass takes the
                // missing-handle branch and consults the keep-alive again.
                _keepAlive.NoteReconnect();
                _logger.LogWarning(
                    "NDI receiver recreate failed for '{Source}' ({Reason}) video={Video} timeout={Timeout} captureFps={Fps:0.0} lastVideoAgeMs={Age} reconnects={N}",
                    _sourceName, reason, statsBefore.VideoCaptures, statsBefore.Timeouts,
                    statsBefore.CaptureFps, statsBefore.LastVideoAgeMs, statsBefore.Reconnects);
                Faulted?.Invoke("NDI video stalled; reconnecting…");
                return;
            }
        }
        _keepAlive.NoteReconnect();
        _logger.LogInformation(
            "NDI receiver reconnected to '{Source}' ({Reason}) video={Video} timeout={Timeout} captureFps={Fps:0.0} emitFps={Emit:0.0} dup={Dup} lastVideoAgeMs={Age} clockLive={Clock}",
            ConnectedSource, reason, statsBefore.VideoCaptures, statsBefore.Timeouts,
            statsBefore.CaptureFps, statsBefore.EmitFps, statsBefore.DuplicatePictures,
            statsBefore.LastVideoAgeMs, statsBefore.ClockLive);
    }

    /// <summary>
    /// Every caller holds _recvGate, so discovery and the native create both run under the lock.
    /// </summary>
    private bool TryCreateRecvUnlocked(int bandwidth, TimeSpan findWait, bool useCached = false)
    {
        // With useCached, reuse the last connected name and URL instead of a new
        // discovery. A wait of a second or more resolves with retries; a shorter
        // wait does a single listing.
        NdiSourceInfo? resolved;
        // Without an earlier ConnectedSource, useCached is ignored and the wait length decides
        // between the discovery paths.
        if (useCached && !string.IsNullOrEmpty(ConnectedSource))
            resolved = new NdiSourceInfo(ConnectedSource, _lastUrl);
        else if (findWait >= TimeSpan.FromSeconds(1))
            resolved = ResolveSource(_sourceName);
        else
            resolved = MatchListed(_sourceName, findWait);
        // Destroyed after discovery and before create, so a failed create leaves _recv zero rather
        // than the old handle.
        DestroyRecvUnlocked();
        // If discovery found nothing, the create is still attempted with the configured name and
        // no URL.
        var nameUtf8 = Marshal.StringToHGlobalAnsi(resolved?.Name ?? _sourceName);
        var urlUtf8 = resolved?.UrlAddress is { Length: > 0 } url
            ? Marshal.StringToHGlobalAnsi(url) : IntPtr.Zero;
        try
        {
            var src = new NdiDiscovery.NdiSource { p_ndi_name = nameUtf8, p_url_address = urlUtf8 };
            var create = new NdiRecvCreateSettings
            {
                source_to_connect_to = src,
                color_format = ColorFormatBgra,
                bandwidth = bandwidth,
                allow_video_fields = 0,
                p_ndi_recv_name = IntPtr.Zero,
            };
            // The null-forgiving call relies on StartAsync having rejected a missing create
            // export.
            _recv = _recvCreate!(ref create);
        }
        finally
        {
            // Both native strings are freed as soon as create returns or throws.
            Marshal.FreeHGlobal(nameUtf8);
            if (urlUtf8 != IntPtr.Zero) Marshal.FreeHGlobal(urlUtf8);
        }

        if (_recv == IntPtr.Zero) return false;
        ConnectedSource = resolved?.Name ?? _sourceName;
        // A null URL from resolution keeps the previous URL, so cached reconnects still have an
        // address.
        _lastUrl = resolved?.UrlAddress ?? _lastUrl;
        return true;
    }

    private void DestroyRecvUnlocked()
    {
        // A zero handle makes this a no-op, and clearing the field afterwards lets repeated calls
        // and the capture loop see that no handle exists.
        if (_recv == IntPtr.Zero) return;
        DestroyNative(_recv);
        _recv = IntPtr.Zero;
    }

    private void DestroyNative(IntPtr recv)
    {
        if (recv == IntPtr.Zero || _recvDestroy == null) return;
        // Native exceptions during teardown are swallowed so that disposal and rebuilds carry on.
        try { _recvDestroy(recv); } catch { /* ignored */ }
    }

    private void MaybeLogRecvStats(System.Diagnostics.Stopwatch sw)
    {
        var nowMs = sw.ElapsedMilliseconds;
        // The marker starts at zero, so the first line appears about 10 s into the loop and then
        // at most once every 10 s.
        if (nowMs - _lastStatsLogMs < 10000) return;
        _lastStatsLogMs = nowMs;
        var s = SnapshotStats();
        _logger.LogDebug(
            "NDI '{Source}' recv video={Video} audio={Audio} timeout={Timeout} err={Err} skip={Skip} dup={Dup} reconnects={N} capture={Fps:0.0}fps emit={Emit:0.0}fps lastVideo={Age}ms clockLive={Clock} {W}x{H} {FourCc}",
            ConnectedSource, s.VideoCaptures, s.AudioCaptures, s.Timeouts, s.Errors,
            s.ConvertSkips, s.DuplicatePictures, s.Reconnects, s.CaptureFps, s.EmitFps,
            s.LastVideoAgeMs, s.ClockLive, s.Width, s.Height,
            s.FourCc ?? "-");
    }

    /// <summary>Outcome of one captured video frame, for the stale-stream keepalive.</summary>
    private enum VideoEmit
    {
        /// <summary>Dropped by the every-Nth decimation gate — fresh signal, nothing emitted.</summary>
        Skipped,
        /// <summary>Arrived but could not be converted to BGRA.</summary>
        Failed,
        /// <summary>A real frame went to the preview/output path.</summary>
        Emitted,
    }

    /// <summary>
    /// Returns how the frame was handled so the loop can choose the matching keep-alive check.
    /// </summary>
    private VideoEmit EmitVideo(NdiVideoFrameV2 video, System.Diagnostics.Stopwatch sw)
    {
        // The header is recorded for every captured frame, before decimation or validation.
        _probe.NoteVideoHeader(video.xres, video.yres, video.FourCC, video.timestamp, video.timecode);

        // Every captured frame updates the video clock, but the expensive convert
        // only runs on every Nth frame when previewing.
        var n = _convertEvery;
        // With n = 4, counter values 1, 2 and 3 skip and 4 converts; with n = 1 the counter is not
        // touched.
        if (n > 1 && Interlocked.Increment(ref _videoSeq) % n != 0)
        {
            // Only skipped frames go to NoteVideoClock; converted frames pass their timestamp and
            // timecode to NotePicture instead.
            _keepAlive.NoteVideoClock(video.timestamp, video.timecode);
            _probe.NoteConvertSkip();
            return VideoEmit.Skipped;
        }

        // A zero size or a null buffer counts as a failed conversion without calling the
        // converter.
        if (video.xres <= 0 || video.yres <= 0 || video.p_data == IntPtr.Zero)
        {
            _probe.NoteConvertFail();
            return VideoEmit.Failed;
        }
        var w = video.xres;
        var h = video.yres;
        var stride = video.line_stride_in_bytes;
        var bgra = NdiPixelConvert.ToBgra(video.p_data, w, h, stride, video.FourCC);
        if (bgra.Length == 0)
        {
            _logger.LogDebug("NDI '{Source}' {W}x{H} fourCC=0x{FourCC:X8} produced no BGRA",
                ConnectedSource, w, h, video.FourCC);
            _probe.NoteConvertFail();
            return VideoEmit.Failed;
        }
        // The fingerprint of the BGRA picture and the source timing go to the keep-alive; a false
        // answer suppresses the event, but the frame still reports Emitted.
        var fingerprint = NdiRecvKeepAlive.PictureFingerprint(bgra, w, h);
        var alive = _keepAlive.NotePicture(fingerprint, video.timestamp, video.timecode);
        _probe.NotePicture(alive);
        if (!alive) return VideoEmit.Emitted;

        // Microseconds since loop start, not taken from the source.
        var ts = sw.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond;
        // For example, 1.5 s after the loop started gives 15,000,000 ticks and a timestamp of
        // 1,500,000 µs.
        VideoReceived?.Invoke(new IngestVideoFrame(bgra, w, h, ts));
        return VideoEmit.Emitted;
    }

    /// <summary>
    /// Downmixes float channels to mono, resamples to 48 kHz and packs little-endian 16-bit PCM.
    /// </summary>
    private void EmitAudio(NdiAudioFrameV2 audio)
    {
        // Empty or incomplete frames are dropped without an event.
        if (audio.no_samples <= 0 || audio.sample_rate <= 0 || audio.p_data == IntPtr.Zero) return;
        // A reported channel count of zero or less is treated as one.
        var ch = Math.Max(1, audio.no_channels);
        var count = audio.no_samples;
        // A zero stride falls back to channels laid one after another, each holding count 4-byte
        // samples.
        var chStride = audio.channel_stride_in_bytes > 0 ? audio.channel_stride_in_bytes : count * 4;
        var mono = new float[count];
        for (var c = 0; c < ch; c++)
        {
            var chPtr = audio.p_data + c * chStride;
            for (var i = 0; i < count; i++)
            {
                var s = ReadFloat(chPtr + i * 4);
                // Channels are averaged into mono; for two channels at 0.5 and -0.5 the mono
                // sample is 0.
                mono[i] += s / ch;
            }
        }

        const int targetRate = 48000;
        // Other rates go through linear resampling, and audio already at 48 kHz is passed through
        // unchanged.
        var resampled = audio.sample_rate == targetRate ? mono : Resample(mono, audio.sample_rate, targetRate);
        var buf = new byte[resampled.Length * 2];
        for (var i = 0; i < resampled.Length; i++)
        {
            // Converts float to 16-bit with clamping: 0.5 gives 16383, written as bytes 0xFF then
            // 0x3F, and 1.2 would give 39320, which clamps to 32767.
            var v = (short)Math.Clamp((int)(resampled[i] * 32767f), short.MinValue, short.MaxValue);
            buf[i * 2] = (byte)(v & 0xff);
            buf[i * 2 + 1] = (byte)((v >> 8) & 0xff);
        }

        // The frame's sample count is the resampled length, in one channel.
        AudioReceived?.Invoke(new IngestAudioFrame(buf, targetRate, 1, resampled.Length));
    }

    private static float ReadFloat(IntPtr ptr)
    {
        // The four bytes are reinterpreted as a 32-bit float, not converted numerically.
        var v = Marshal.ReadInt32(ptr);
        return BitConverter.Int32BitsToSingle(v);
    }

    private static float[] Resample(float[] src, int fromRate, int toRate)
    {
        if (fromRate <= 0 || src.Length == 0) return src;
        // Long arithmetic keeps the multiply from overflowing; 480 samples going from 44100 Hz to
        // 48000 Hz give 522 output samples.
        var outLen = (int)((long)src.Length * toRate / fromRate);
        if (outLen <= 0) return src;
        var dst = new float[outLen];
        for (var i = 0; i < outLen; i++)
        {
            // Endpoints map to endpoints: with 480 in and 522 out, output 521 maps to position
            // 479, the last input, and the neighbour index is clamped there.
            var pos = (double)i * (src.Length - 1) / Math.Max(1, outLen - 1);
            var i0 = (int)pos;
            var frac = pos - i0;
            var a = src[i0];
            var b = src[Math.Min(i0 + 1, src.Length - 1)];
            dst[i] = (float)(a + (b - a) * frac);
        }
        return dst;
    }

    /// <summary>
    /// A missing library or export leaves the delegate null instead of throwing, and callers decide
    /// which nulls are fatal.
    /// </summary>
    private void TryBind<T>(string export, out T? del) where T : Delegate
    {
        del = null;
        if (_library == IntPtr.Zero) return;
        if (NativeLibrary.TryGetExport(_library, export, out var ptr) && ptr != IntPtr.Zero)
            del = Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    /// <summary>
    /// Each delegate uses the cdecl convention, and bool results are marshalled as one byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiInitialize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr NdiRecvCreate(ref NdiRecvCreateSettings settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiRecvDestroy(IntPtr recv);

    /// <summary>
    /// Returns the frame type code that the capture loop switches on.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NdiRecvCapture(IntPtr recv, ref NdiVideoFrameV2 video, ref NdiAudioFrameV2 audio, IntPtr metadata, uint timeoutMs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiRecvFreeVideo(IntPtr recv, ref NdiVideoFrameV2 video);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiRecvFreeAudio(IntPtr recv, ref NdiAudioFrameV2 audio);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiRecvPtzSupported(IntPtr recv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiRecvPtzPanTilt(IntPtr recv, float pan, float tilt);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiRecvPtzPanTiltSpeed(IntPtr recv, float panSpeed, float tiltSpeed);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiRecvPtzZoom(IntPtr recv, float zoom);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiRecvPtzZoomSpeed(IntPtr recv, float zoomSpeed);

    /// <summary>
    /// Sequential layouts must mirror the native structs field for field; reordering or retyping a
    /// field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiRecvCreateSettings
    {
        public NdiDiscovery.NdiSource source_to_connect_to;
        public int color_format;
        public int bandwidth;
        public byte allow_video_fields;
        public IntPtr p_ndi_recv_name;
    }

    /// <summary>
    /// p_data, line_stride_in_bytes and FourCC are what the converter reads, and the buffer is
    /// handed back through the free call after it has been copied.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiVideoFrameV2
    {
        public int xres;
        public int yres;
        public uint FourCC;
        public int frame_rate_N;
        public int frame_rate_D;
        public float picture_aspect_ratio;
        public int frame_format_type;
        public long timecode;
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    /// <summary>
    /// channel_stride_in_bytes separates the channels within p_data, and EmitAudio substitutes a
    /// packed stride when it is zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiAudioFrameV2
    {
        public int sample_rate;
        public int no_channels;
        public int no_samples;
        public long timecode;
        public IntPtr p_data;
        public int channel_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }
}
