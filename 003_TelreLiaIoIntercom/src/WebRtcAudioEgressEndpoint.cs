using System.Diagnostics;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Abstractions;
using Microsoft.Extensions.Logging;
using LiveKit.Rtc;

namespace TelreLia.Io.Intercom;

/// <summary>
/// An outbound audio path backed by a WebRTC server.
///
/// Connects to a LiveKit room as a <b>receiver</b> and feeds the room's published tracks
/// into a local audio output's mixer: channel-named tracks land on their own output channel,
/// other tracks on the configured mix-bus slice.
/// </summary>
public sealed class WebRtcAudioEgressEndpoint : EndpointBase
{
    public const string ProviderTypeName = "webrtc-egress-audio";

    private readonly IEndpointRegistry _registry;
    private readonly WebRtcSidecarLease? _lease;
    private readonly ILogger _logger;
    private readonly string _leaseKey;

    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private ChannelMappedPcmSource? _mapped;
    private IDisposable? _mixerSlot;
    private float _inPeak, _inRms, _sendPeak, _sendRms;
    private long _inTicks, _sendTicks;
    private long _lastLogMs;

    public override EndpointKind Kind => EndpointKind.AudioOutput;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => ProviderTypeName;

    public string RoomName { get; }
    public string WebRtcServerId { get; }

    /// <summary>
    /// The playback endpoint the landed track is mixed into.
    /// </summary>
    public string AudioEndpointId { get; }

    /// <summary>Node the audio endpoint is pinned to; blank = wherever it is.</summary>
    public string AssignedNodeId { get; }

    /// <summary>
    /// First output channel (1-based) of the multichannel mix-bus track that lands on this egress,
    /// e.g. 5 for <c>ch 5-8</c>. <c>0</c> = no mix-bus slice: channel-named tracks only.
    /// </summary>
    public int StartChannel { get; }

    /// <summary>Channel span of the mix-bus slice (e.g. 4 for <c>ch 5-8</c>).</summary>
    public int ChannelCount { get; }

    /// <summary>True once connected and consuming the contributor's tracks.</summary>
    public bool IsPublishing { get; private set; }

    /// <summary>Incoming level pre-pad (0..1, linear).</summary>
    public float IncomingPeak => Decayed(_inPeak, _inTicks);

    /// <summary>Incoming RMS pre-pad (0..1, linear).</summary>
    public float IncomingRms => Decayed(_inRms, _inTicks);

    /// <summary>Level handed to the soundcard — post gain pad + soft limit (0..1, linear).</summary>
    public float SendPeak => Decayed(_sendPeak, _sendTicks);

    /// <summary>Level handed to the soundcard — post pad + limit (0..1, linear).</summary>
    public float SendRms => Decayed(_sendRms, _sendTicks);

    public WebRtcAudioEgressEndpoint(
        string name,
        string roomName,
        string webRtcServerId,
        string audioEndpointId,
        string assignedNodeId,
        IEndpointRegistry registry,
        ILoggerFactory loggerFactory,
        WebRtcSidecarLease? lease = null,
        int startChannel = 0,
        int channelCount = 0)
        : base(name)
    {
        RoomName = roomName;
        WebRtcServerId = webRtcServerId;
        AudioEndpointId = audioEndpointId;
        AssignedNodeId = assignedNodeId;
        // Any value below 1 means "not set" and is stored as 0. Other values are clamped to
        // 1..256, so 300 becomes 256.
        StartChannel = startChannel is < 1 ? 0 : Math.Clamp(startChannel, 1, 256);
        ChannelCount = channelCount is < 1 ? 0 : Math.Clamp(channelCount, 1, 256);
        _registry = registry;
        _logger = loggerFactory.CreateLogger<WebRtcAudioEgressEndpoint>();
        _lease = lease;
        // The lease key is built from the endpoint name, so acquire and release here always use
        // the same key.
        _leaseKey = "egress-audio:" + name;

        Config = new Dictionary<string, object?>
        {
            ["roomName"] = RoomName,
            ["webrtcServerId"] = WebRtcServerId,
            ["audioEndpointId"] = AudioEndpointId,
            ["assignedNodeId"] = AssignedNodeId ?? "",
            ["startChannel"] = StartChannel,
            ["channelCount"] = ChannelCount,
        };
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        // Opening is idempotent. A second call does not start a second run loop or acquire the
        // lease twice.
        if (IsOpen) return Task.CompletedTask;
        IsOpen = true;
        _lease?.Acquire(_leaseKey);
        SetHealth(EndpointHealth.Degraded("Starting audio egress…"));

        _runCts = new CancellationTokenSource();
        // The run loop is left running in the background, and OpenAsync returns at once.
        // Connection progress is reported only through health.
        _runTask = Task.Run(() => RunLoopAsync(_runCts.Token), _runCts.Token);
        return Task.CompletedTask;
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancelling ends RunOnceAsync's wait, whose finally block disconnects the room.
        // The wait below is capped at 4 s, so closing cannot hang on a stuck disconnect.
        try { _runCts?.Cancel(); } catch { }
        if (_runTask is not null)
        {
            try { await _runTask.WaitAsync(TimeSpan.FromSeconds(4), ct); } catch { }
        }
        // The mixer is detached again here, in case the run loop had not reached its own cleanup
        // within the wait.
        DetachMixer();
        IsOpen = false;
        IsPublishing = false;
        _lease?.Release(_leaseKey);
        SetHealth(EndpointHealth.Offline());
    }

    public override async ValueTask DisposeAsync() => await CloseAsync();

    // ---- run loop ---------------------------------------------------------------------

    private async Task RunLoopAsync(CancellationToken ct)
    {
        var attempt = 0;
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
                DetachMixer();
                attempt++;
                // The retry delay grows by 3 s per failure and is capped at 30 s. The attempt
                // count is never reset, so once failures reach ten, every later retry waits 30 s.
                var retry = TimeSpan.FromSeconds(Math.Min(30, 3 * attempt));
                SetHealth(EndpointHealth.Degraded($"{ex.Message} — retry in {(int)retry.TotalSeconds}s"));
                _logger.LogWarning(ex, "Audio egress '{Name}' failed; retrying", Name);
                // A cancelled delay ends the loop rather than retrying.
                try { await Task.Delay(retry, ct); } catch { break; }
            }
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var session = await WebRtcSfuAccess.ResolveAsync(WebRtcServerId, _registry, ct);
        if (session is null)
        {
            SetHealth(EndpointHealth.Degraded($"WebRTC server '{WebRtcServerId}' is not available"));
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            // Returning without throwing makes the loop call again at once, with no backoff. The
            // delay above is the only pacing.
            return;
        }

        if (session.IsLocal && session.LocalServer is { } local)
        {
            var st = local.Manager.Status;
            if (st != LiveKitStatus.Running && st != LiveKitStatus.Starting)
                await local.EnsureRunningAsync(ct);

            st = local.Manager.Status;
            if (st != LiveKitStatus.Running && st != LiveKitStatus.Starting)
            {
                SetHealth(EndpointHealth.Degraded(local.Manager.StatusMessage ?? "LiveKit server is not running"));
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                return;
            }
        }

        // Resolve the output before connecting: no point subscribing if there is nowhere to
        // put the audio.
        var output = await ResolveOutputAsync(ct);
        if (output is null)
        {
            SetHealth(EndpointHealth.Degraded($"Audio output '{AudioEndpointId}' is not an open playback I/O endpoint"));
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            return;
        }

        // Build the receive graph: mapped source → mixer.
        var mixer = output.Mixer;
        if (mixer is null)
        {
            SetHealth(EndpointHealth.Degraded($"Audio output '{output.Name}' has no mixer yet"));
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            return;
        }

        int mixStart0 = 0, mixWidth = 0;
        var mixBus = StartChannel >= 1
                     && AudioChannelSlice.TryMixBusSlice(StartChannel, ChannelCount, mixer.Format.Channels,
                         out mixStart0, out mixWidth);
        // A mix bus was asked for but does not fit the mixer's channel count. The endpoint reports
        // this and retries, rather than landing the audio on the wrong channels.
        if (StartChannel >= 1 && !mixBus)
        {
            // This is a count for the message only. An unset channel count is shown as 2.
            var want = ChannelCount <= 0 ? 2 : ChannelCount;
            SetHealth(EndpointHealth.Degraded($"Mix bus ch {StartChannel}+{want} is past '{output.Name}' ({mixer.Format.Channels} ch)"));
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            return;
        }

        var mapped = new ChannelMappedPcmSource(mixer.Format.SampleRate, mixer.Format.Channels, Name);
        // The source is added to the mixer before connecting, so tracks that subscribe during
        // ConnectAsync already have a target.
        var slot = mixer.AddInput(mapped);
        _mapped = mapped;
        _mixerSlot = slot;

        var identity = "egress:" + Id;
        var token = await session.MintTokenAsync(identity, RoomName,
            LiveKitGrantOptions.BridgeSubscriber(), Name, ct);
        var url = session.WebsocketUrl;

        var room = new Room();
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        room.Disconnected += delegate { dropped.TrySetResult(); };
        var skipped = 0;
        var landed = 0;
        // Tracks naming a destination slot must actually land inside the mixer's output span —
        // otherwise the PCM would be silently re-laned onto a lower channel and the room would
        // connect "healthy" while discarding it.
        var mixLabel = mixBus
            ? $"ch {StartChannel}-{StartChannel + mixWidth - 1}"
            : $"{mixer.Format.Channels} ch";
        room.TrackSubscribed += (_, e) =>
        {
            if (e.Track is not RemoteAudioTrack audioTrack) return;

            var trackName = e.Publication?.Name ?? e.Track.Name ?? "";

            if (AudioChannelSlice.TryParseTrackName(trackName, out var channel))
            {
                // A channel-named track outside the mixer's channel count is dropped, never folded
                // onto a lower channel.
                if (!AudioChannelSlice.TryMapOutputChannel(channel, mixer.Format.Channels, out var dest0))
                {
                    // These counters are written from subscription callbacks, which is why they
                    // are updated with interlocked operations.
                    Interlocked.Increment(ref skipped);
                    _logger.LogWarning(
                        "Audio egress '{Name}' dropped {Track}: output '{Out}' is {Ch}ch — will not remap onto a lower channel",
                        Name, AudioChannelSlice.TrackName(channel), output.Name, mixer.Format.Channels);
                    SetHealth(EndpointHealth.Degraded(
                        $"{AudioChannelSlice.TrackName(channel)} is past '{output.Name}' ({mixer.Format.Channels} ch) — not remapped"));
                    return;
                }

                Interlocked.Increment(ref landed);
                SetHealth(EndpointHealth.Healthy($"Landing {Volatile.Read(in landed)} track(s) → {output.Name} ({mixLabel})"));

                // Each track gets its own consumer task, all writing into the same mapped source
                // on the run's token.
                _ = Task.Run(() => ConsumeTrackAsync(audioTrack, mapped, dest0, width: 1, output.Name, mixLabel, ct), ct);
                return;
            }

            // Without a mix bus, only channel-named tracks are used, and any other track is
            // ignored.
            if (!mixBus)
            {
                Interlocked.Increment(ref skipped);
                _logger.LogDebug("Audio egress '{Name}' ignoring unnamed track '{Track}'", Name, trackName);
                return;
            }

            Interlocked.Increment(ref landed);
            SetHealth(EndpointHealth.Healthy($"Landing {Volatile.Read(in landed)} mix-bus track(s) → {output.Name} {mixLabel}"));

            _ = Task.Run(() => ConsumeTrackAsync(audioTrack, mapped, mixStart0, mixWidth, output.Name, mixLabel, ct), ct);
        };

        _logger.LogInformation("Audio egress connecting → '{Out}' {Slice} from {Room}",
            output.Name, mixLabel, RoomName);
        await room.ConnectAsync(url, token, new RoomOptions { AutoSubscribe = true });
        // Connected still reports Degraded. It only becomes Healthy once a track actually lands.
        IsPublishing = true;
        SetHealth(EndpointHealth.Degraded(mixBus
            ? $"Subscribed to {RoomName} → {output.Name} {mixLabel} — waiting for audio"
            : $"Subscribed to {RoomName} → {output.Name} ({mixer.Format.Channels} ch) — waiting for ch-N tracks"));

        try
        {
            await dropped.Task.WaitAsync(ct);
            throw new InvalidOperationException($"Disconnected from {RoomName}");
        }
        finally
        {
            IsPublishing = false;
            try { await room.DisconnectAsync(); } catch { }
            DetachMixer();
        }
    }

    /// <summary>Consumes one received track: PCM → (rate-convert) → gain pad + soft limit → <paramref name="dest0"/>+N lane.</summary>
    private async Task ConsumeTrackAsync(
        RemoteAudioTrack track,
        ChannelMappedPcmSource mapped,
        int dest0,
        int width,
        string outName,
        string mixLabel,
        CancellationToken ct)
    {
        var destRate = mapped.Format.SampleRate > 0 ? mapped.Format.SampleRate : 48_000;
        // The stream is always requested as 48 kHz mono. The rate check and resample step below
        // assume exactly this format.
        using var stream = new AudioStream(track, 48_000, 1);
        float[]? floats = null;
        float[]? resampled = null;
        float[]? last = null;
        var lastLen = 0;
        var fadedIn = 0;
        var fadeSamples = WebRtcMixBusTone.FadeSampleCount(destRate);
        var spanWidth = Math.Max(1, width);
        try
        {
            await foreach (var ev in stream.WithCancellation(ct))
            {
                var bytes = ev.Frame.DataBytes;
                // Frames hold 16-bit little-endian samples, so the sample count is the byte count
                // halved. An empty frame is skipped before any buffer is touched.
                var n = bytes.Length / 2;
                if (n == 0) continue;
                if (floats is null || floats.Length < n) floats = new float[n];

                for (var i = 0; i < n; i++)
                    floats[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;

                var pre = floats.AsSpan(0, n);
                var (inPeak, inRms) = WebRtcMixBusTone.PeakRms(pre);
                // The incoming meter is taken before the pad, so IncomingPeak shows what the
                // contributor sent, not what reaches the soundcard.
                ObserveIncoming(inPeak, inRms);

                // Pad before the DAC — hot contributor tracks must not rail straight into the
                // soundcard.
                WebRtcMixBusTone.ApplyPadAndLimit(pre);

                var mono = pre;
                if (48_000 != destRate)
                {
                    // Capacity is the input length scaled to the output rate plus two samples of
                    // headroom. Example: 480 samples at 48 kHz converted to 44.1 kHz gives 441 + 2
                    // = 443, and never less than 1.
                    var cap = Math.Max(1, (int)((long)n * destRate / 48_000L) + 2);
                    if (resampled is null || resampled.Length < cap) resampled = new float[cap];
                    var outSamples = WebRtcMixBusTone.Resample(pre, 48_000, resampled, destRate);
                    // If the resampler yields no output for this frame, nothing is metered, faded
                    // or pushed. The fade-in position stays where it was.
                    if (outSamples < 1) continue;
                    mono = resampled.AsSpan(0, outSamples);
                }

                // Join ramp: the first frames after connect are faded in, so a track
                // that lands mid-program glides in instead of hard-cutting.
                fadedIn = WebRtcMixBusTone.ApplyFadeIn(mono, fadedIn, fadeSamples);

                var (outPeak, outRms) = WebRtcMixBusTone.PeakRms(mono);
                ObserveSend(outPeak, outRms);
                MaybeLogPeak(outPeak, inPeak, outName, mixLabel);

                // Only the last pushed frame is kept, for use after the stream ends. The buffer
                // grows but never shrinks.
                if (last is null || last.Length < mono.Length) last = new float[mono.Length];
                mono.CopyTo(last);
                lastLen = mono.Length;

                // A mix-bus track is copied onto every lane of the slice. A channel-named track
                // has width 1 and goes to its single lane.
                for (var k = 0; k < spanWidth; k++)
                    mapped.PushMono(dest0 + k, mono);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogWarning(ex, "Audio egress '{Name}' consume ended", Name); }
        finally
        {
            // On end, cancel or error, the last frame is replayed once with a fade-out, so the
            // lane ramps down instead of cutting. Nothing is replayed if no frame was ever pushed.
            if (last is not null && lastLen > 0)
            {
                var tail = last.AsSpan(0, lastLen);
                WebRtcMixBusTone.ApplyFadeOut(tail);
                for (var k = 0; k < spanWidth; k++)
                    mapped.PushMono(dest0 + k, tail);
            }
        }
    }

    private void ObserveIncoming(float peak, float rms)
    {
        // The peak follows a rise instantly, but a fall only 30% of the way per frame. For
        // example, a held 0.5 hit by a 0.1 frame becomes 0.38.
        _inPeak = peak > _inPeak ? peak : _inPeak * 0.7f + peak * 0.3f;
        _inRms = rms > _inRms ? rms : _inRms * 0.7f + rms * 0.3f;
        _inTicks = Stopwatch.GetTimestamp();
    }

    private void ObserveSend(float peak, float rms)
    {
        _sendPeak = peak > _sendPeak ? peak : _sendPeak * 0.7f + peak * 0.3f;
        _sendRms = rms > _sendRms ? rms : _sendRms * 0.7f + rms * 0.3f;
        _sendTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Logs hot speaker sends and full-scale WebRTC input at once; other non-silent levels
    /// at most every 2 s.
    /// </summary>
    private void MaybeLogPeak(float sendPeak, float inPeak, string outName, string slice)
    {
        var now = Environment.TickCount64;
        // Inside the 2 s window, only a send above 0.8 or an input above 0.95 is logged. Outside
        // it, any level is logged once the silence check below passes.
        if (sendPeak <= 0.8f && inPeak <= 0.95f && now - _lastLogMs < 2000) return;
        // A frame where both levels are under 0.01 counts as silence and is never logged. It also
        // leaves the 2 s window timer unchanged.
        if (sendPeak < 0.01f && inPeak < 0.01f) return;
        _lastLogMs = now;
        _logger.LogInformation(
            "Audio egress '{Name}' DVS send peak {Send:F3} (pre-pad {In:F3}) → {Out} {Slice}",
            Name, sendPeak, inPeak, outName, slice);
    }

    private static float Decayed(float value, long ticks)
    {
        // Zero ticks means no frame has been observed yet, so the meter reads 0.
        if (ticks == 0 || value <= 0f) return 0f;
        // This converts Stopwatch ticks to milliseconds. After 80 ms with no new frame the reading
        // is halved, and after 250 ms it drops to zero, so a stalled track stops showing a level.
        var ms = (Stopwatch.GetTimestamp() - ticks) * 1000d / Stopwatch.Frequency;
        if (ms > 250) return 0f;
        if (ms > 80) return value * 0.5f;
        return value;
    }

    /// <summary>
    /// Resolves <see cref="AudioEndpointId"/> to an open playback I/O endpoint, opening it if
    /// needed. Returns null when the id does not name an endpoint, or names a capture-only
    /// endpoint — the graph needs a mixer, which only a playback endpoint owns.
    /// </summary>
    private async Task<IAudioPlaybackEndpoint?> ResolveOutputAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(AudioEndpointId)) return null;

        var ep = _registry.GetById(AudioEndpointId);
        // A capture-only endpoint is rejected outright, because only a playback endpoint owns a
        // mixer.
        if (ep is IAudioCaptureEndpoint && ep is not IAudioPlaybackEndpoint) return null;

        if (_registry.GetById(AudioEndpointId) is IAudioPlaybackEndpoint existing)
        {
            if (!existing.IsOpen)
            {
                // If opening fails, the endpoint is still returned. The caller's mixer null check
                // then decides whether to retry.
                try { await existing.OpenAsync(ct); } catch { }
            }
            return existing;
        }

        return null;
    }

    private void DetachMixer()
    {
        try { _mixerSlot?.Dispose(); } catch { }
        _mixerSlot = null;
        try { _mapped?.Stop(); } catch { }
        _mapped = null;
    }
}
