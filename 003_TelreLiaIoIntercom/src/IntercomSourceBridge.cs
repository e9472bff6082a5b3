/*
 * Bridges media from one LiveKit room into another, joining both as separate participants with
 * auto-subscribe off, for as long as the caller's token stays uncancelled. Video is first moved by
 * asking the room service to forward the source publisher into the destination room. Until that
 * forward succeeds, source video is pumped frame by frame into a locally published track. Audio is
 * always pumped, with gain applied. Room events, the watchdog loop and the pump tasks all share
 * the locals declared in RunAsync, and a single completion source signals a dropped leg. RunAsync
 * returns quietly on cancellation and throws after a drop.
 */
using System.Diagnostics;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Intercom;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Read-only second LiveKit room so UE receives source tracks (vMix SRT/NDI) without a WHEP subscriber.
/// </summary>
public sealed class IntercomSourceBridge
{
    /// <summary>
    /// Used for the mono AudioStream, the AudioSource and every AudioFrame, so incoming audio is
    /// resampled to 48 kHz before gain is applied.
    /// </summary>
    private const int SampleRate = 48_000;
    private readonly ILogger _logger;

    public IntercomSourceBridge(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Blocks until either a leg drops or ct is cancelled. A drop surfaces as
    /// InvalidOperationException after teardown. Cancellation returns normally, even if a drop
    /// happened first.
    /// </summary>
    public async Task RunAsync(
        string rtcUrl,
        string sourceToken,
        string destToken,
        string destName,
        string destRoomName,
        string sourceRoomName,
        float gain,
        bool includeAudio,
        bool includeVideo,
        LiveKitRoomServiceClient? rooms,
        RtcLinkCounters counters,
        CancellationToken ct)
    {
        var destRoom = new Room();
        var sourceRoom = new Room();
        // Set only through the ensureTrack callbacks that the pumps run; the finally block reads
        // them to dispose the sources.
        AudioSource? audioSource = null;
        LocalAudioTrack? audioTrack = null;
        VideoSource? videoSource = null;
        LocalVideoTrack? videoTrack = null;
        // Size of the currently published video source; the video pump reads it back through the
        // size() callback.
        int videoW = 0, videoH = 0;
        // Shared clock for video capture timestamps, so republished sources continue on the same
        // timeline.
        var sw = Stopwatch.StartNew();
        // Collected so teardown can briefly await each pump before returning.
        var pumps = new List<Task>();
        // Completed by ReportDrop; TrySetResult makes later drops no-ops. Continuations run
        // asynchronously, so the awaiting RunAsync does not resume inline on the LiveKit event
        // thread that reported the drop.
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Require both legs to have completed an initial connect before we treat a Disconnected event
        // as fatal — LiveKit clients emit spurious Disconnected right after the first handshake on
        // WebSocket hiccups, and dropping the bridge on that rebuilds the SFU forward each time.
        bool destReady = false, sourceReady = false;
        // Single-slot 0/1 gates flipped with Interlocked; 1 means a pump of that kind is running.
        var videoPump = new int[1];
        var audioPump = new int[1];
        // Becomes true once the SFU forward is in place; from then on, source-side video
        // subscriptions and pumps are no longer started.
        bool videoForwarded = false;

        // Can be called several times, and each call counts and logs. Only the first call
        // completes the dropped task.
        void ReportDrop(string side, string detail)
        {
            counters?.NoteReconnect();
            _logger.LogWarning("Source bridge '{Name}' {Side} dropped ({Detail}) destConnected={Dest} sourceConnected={Src}",
                destName, side, detail, destRoom.IsConnected, sourceRoom.IsConnected);
            dropped.TrySetResult();
        }

        void OnDestDisconnected(object? sender, DisconnectReason reason)
        {
            // Ignored until the destination leg has been seen connected.
            if (destReady)
                ReportDrop("dest", reason.ToString());
        }

        void OnDestConnectionState(object? sender, ConnectionState state)
        {
            // Only a Disconnected state after the first Connected counts as a drop; intermediate
            // states such as reconnecting are ignored.
            if (state == ConnectionState.ConnConnected) destReady = true;
            else if (destReady && state == ConnectionState.ConnDisconnected)
                ReportDrop("dest", state.ToString());
        }

        void OnSourceDisconnected(object? sender, DisconnectReason reason)
        {
            if (sourceReady)
                ReportDrop("source", reason.ToString());
        }

        void OnSourceConnectionState(object? sender, ConnectionState state)
        {
            // Same gating as the destination leg, tracked separately so one leg's handshake does
            // not arm the other.
            if (state == ConnectionState.ConnConnected) sourceReady = true;
            else if (sourceReady && state == ConnectionState.ConnDisconnected)
                ReportDrop("source", state.ToString());
        }

        void OnSourceTrackSubscribed(object? sender, TrackSubscribedEventArgs e)
        {
            // Tracks from loop identities, as judged by IntercomSourceShare, are never pumped
            // back.
            if (IsLoopIdentity(e.Participant?.Identity ?? "")) return;
            if (includeAudio && e.Track is RemoteAudioTrack audio)
            {
                LiveKitHeadlessSubscribe.Demand(e.Publication, video: false, audio: true);
                counters?.NoteSubscribe();
                // Pump only one track: two pumps would each create a source and interleave frames.
                if (Interlocked.CompareExchange(ref audioPump[0], 1, 0) != 0) return;
                pumps.Add(Task.Run(async () =>
                {
                    try
                    {
                        // getSource reads the shared audioSource. The factory stores the new
                        // source and creates a track named destName-audio, so later frames reuse
                        // it.
                        await PumpAudioAsync(audio, destRoom, () => audioSource, src =>
                        {
                            audioSource = src;
                            audioTrack = LocalAudioTrack.Create(destName + "-audio", src);
                            return audioTrack;
                        }, gain, ct);
                    }
                    finally
                    {
                        // Releasing the gate when the pump ends lets a later TrackSubscribed start
                        // a fresh pump.
                        Interlocked.Exchange(ref audioPump[0], 0);
                    }
                }, ct));
                return;
            }
            // Skipped entirely once the SFU forward is active, because video then reaches the
            // destination without this process.
            if (includeVideo && !videoForwarded && e.Track is RemoteVideoTrack video)
            {
                LiveKitHeadlessSubscribe.Demand(e.Publication, video: true, audio: false);
                counters?.NoteSubscribe();
                // Pump only one track: two overlapping pumps would race each other's
                // PublishTrack / UnpublishTrack.
                if (Interlocked.CompareExchange(ref videoPump[0], 1, 0) != 0) return;
                pumps.Add(Task.Run(async () =>
                {
                    try
                    {
                        // The callbacks let the pump read and replace the shared videoSource,
                        // videoTrack and recorded size. Each call to the factory records w and h
                        // and builds a new source and track at that size.
                        await PumpVideoAsync(video, destRoom, destName,
                            () => videoSource,
                            () => videoTrack,
                            (w, h) =>
                            {
                                videoW = w; videoH = h;
                                videoSource = new VideoSource(w, h);
                                videoTrack = videoSource.CreateTrack(destName + "-video");
                                return videoTrack;
                            },
                            () => (videoW, videoH),
                            sw, ct);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref videoPump[0], 0);
                    }
                }, ct));
            }
        }

        // New publications are demanded by kind; video is demanded only while no SFU forward
        // exists.
        void OnSourceTrackPublished(object? sender, TrackPublishedEventArgs e)
            => SubscribeIfWanted(e.Publication, includeAudio, includeVideo && !videoForwarded);

        // Watchdog: LiveKit's plain C# SDK has background reconnect but doesn't always
        // surface ConnectionStateChanged in every race, leaving the bridge "alive" but the
        // destination receiving nothing. Log heartbeats every 15s so the state is observable.
        // Also periodically retry ForwardParticipantAsync — cloud agents can start transmitting
        // (vMix connects / switches scene) a turn or two after the initial subscribe, and the
        // participant-or-track-level forward gates do NOT pick it up by themselves.
        async Task RunWatchdogAsync()
        {
            // Task.Delay throws OperationCanceledException on cancellation; the outer catch turns
            // that into a quiet exit.
            try
            {
                while (!ct.IsCancellationRequested && !dropped.Task.IsCompleted)
                {
                    await Task.Delay(TimeSpan.FromSeconds(15), ct);
                    try
                    {
                        // Retries the forward until it succeeds once. The first success also stops
                        // the source-side video subscription and logs the shared-SFU line.
                        if (includeVideo && !videoForwarded)
                        {
                            videoForwarded = await TryForwardVideoAsync(rooms, sourceRoomName, destRoomName, destName, counters, ct);
                            if (videoForwarded)
                            {
                                UnsubscribeSourceVideo(sourceRoom);
                                var ok = IntercomSourceShare.SharedSfuLog(
                                    destName,
                                    await FindPublisherIdentityAsync(rooms, sourceRoomName, sourceRoom, ct) ?? "—",
                                    destRoomName,
                                    true);
                                _logger.LogInformation("{Message}", ok);
                            }
                        }
                        else if (includeVideo && videoForwarded)
                        {
                            // After the SFU TrackSubscribed forward, CaptureFrame may not flow until
                            // the destination observes participant + track publish. Re-forward in place
                            // (no reconnect).
                            await TryForwardVideoAsync(rooms, sourceRoomName, destRoomName, destName, counters, ct);
                        }
                        // Re-demands every listed publication each tick, catching any that no
                        // event covered.
                        SubscribeExisting(sourceRoom, includeAudio, includeVideo && !videoForwarded);
                        _logger.LogInformation(
                            "Source bridge '{Name}' still up dest={Dest} src={Src} srcParts={SrcParts} videoPublished={Video} videoForward={Forward}",
                            destName, destRoom.IsConnected, sourceRoom.IsConnected,
                            sourceRoom.RemoteParticipants.Count, videoTrack != null, videoForwarded);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Errors in a tick are logged and the loop carries on. The filter lets
                        // cancellation escape to the outer catch.
                        _logger.LogWarning(ex, "Source bridge '{Name}' watchdog tick failed", destName);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Handlers are attached before connecting, so state changes during the handshake already
        // set the ready flags.
        destRoom.Disconnected += OnDestDisconnected;
        destRoom.ConnectionStateChanged += OnDestConnectionState;
        sourceRoom.Disconnected += OnSourceDisconnected;
        sourceRoom.ConnectionStateChanged += OnSourceConnectionState;
        sourceRoom.TrackSubscribed += OnSourceTrackSubscribed;
        sourceRoom.TrackPublished += OnSourceTrackPublished;

        // Starts as a completed task so the finally block can await it even if connecting throws
        // before the watchdog starts.
        var watchdog = Task.CompletedTask;
        try
        {
            // Auto-subscribe is off on both legs. Nothing is received except what Demand requests.
            await destRoom.ConnectAsync(rtcUrl, destToken, new RoomOptions { AutoSubscribe = false, Dynacast = true });
            // The OR keeps a true already set by the ConnectionStateChanged handler during
            // ConnectAsync.
            destReady = destReady || destRoom.IsConnected;
            _logger.LogInformation("Source bridge '{Name}' connecting (audio={Audio} video={Video} gain={Gain:F2})",
                destName, includeAudio, includeVideo, gain);
            await sourceRoom.ConnectAsync(rtcUrl, sourceToken, new RoomOptions { AutoSubscribe = false });
            sourceReady = sourceReady || sourceRoom.IsConnected;
            // Polls for up to 8 s. On timeout it reports a drop that names the destination leg if
            // that one is down, otherwise the source leg. The watchdog then exits at once, and the
            // await below finishes immediately.
            if (!await WaitUntilAsync(() => destRoom.IsConnected && sourceRoom.IsConnected, TimeSpan.FromSeconds(8), ct))
                ReportDrop(!destRoom.IsConnected ? "dest" : "source", "not connected after ConnectAsync");
            else
            {
                // From here on, any Disconnected event on either leg is treated as fatal.
                destReady = true;
                sourceReady = true;
                // Prefer SFU-side forward: the destination vantage sometimes can't see cloud
                // publishers (closed egress pinhole), which left source→destination video dead.
                if (includeVideo)
                {
                    videoForwarded = await TryForwardVideoAsync(rooms, sourceRoomName, destRoomName, destName, counters, ct);
                    var sharedLog = IntercomSourceShare.SharedSfuLog(
                        destName,
                        await FindPublisherIdentityAsync(rooms, sourceRoomName, sourceRoom, ct) ?? "—",
                        destRoomName,
                        videoForwarded);
                    _logger.LogInformation("{Message}", sharedLog);
                }
                // Demands publications already listed in the source room now. Video is included
                // only when the forward failed.
                SubscribeExisting(sourceRoom, includeAudio, includeVideo && !videoForwarded);
                _logger.LogInformation("Source bridge '{Name}' up destParts={DestParts} srcParts={SrcParts} videoForward={Forward}",
                    destName, destRoom.RemoteParticipants.Count, sourceRoom.RemoteParticipants.Count, videoForwarded);
            }

            // The await below ends on the first drop or on cancellation; the watchdog runs
            // alongside it.
            watchdog = Task.Run(() => RunWatchdogAsync(), ct);
            // WaitAsync throws OperationCanceledException when ct fires; the catch below absorbs
            // it.
            await dropped.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Handlers are detached first, so the disconnects below do not run ReportDrop and log
            // or count spurious drops.
            destRoom.Disconnected -= OnDestDisconnected;
            destRoom.ConnectionStateChanged -= OnDestConnectionState;
            sourceRoom.Disconnected -= OnSourceDisconnected;
            sourceRoom.ConnectionStateChanged -= OnSourceConnectionState;
            sourceRoom.TrackSubscribed -= OnSourceTrackSubscribed;
            sourceRoom.TrackPublished -= OnSourceTrackPublished;
            // Each cleanup step has its own try, so one failure does not skip the rest.
            try { await sourceRoom.DisconnectAsync(); } catch { }
            try { await destRoom.DisconnectAsync(); } catch { }
            try { audioSource?.Dispose(); } catch { }
            try { videoSource?.Dispose(); } catch { }
            // Waits up to 2 s per task with CancellationToken.None, because ct may already be
            // cancelled. Timeouts and pump faults are swallowed.
            foreach (var pump in pumps.Append(watchdog))
            {
                try { await pump.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None); }
                catch { }
            }
        }

        // Only a drop reaches this point without cancellation.
        if (!ct.IsCancellationRequested)
            throw new InvalidOperationException($"Source bridge '{destName}' LiveKit room dropped");
    }

    /// <summary>
    /// Polls every 100 ms. ready is checked before the deadline, so a condition that is already
    /// true returns true even with a zero timeout. An 8 s timeout allows about 80 polls, and
    /// cancellation throws from Task.Delay.
    /// </summary>
    private static async Task<bool> WaitUntilAsync(Func<bool> ready, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!ready())
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(100, ct);
        }
        return true;
    }

    private static bool IsLoopIdentity(string identity)
        => IntercomSourceShare.IsLoopIdentity(identity);

    /// <summary>
    /// Forwarding the producer's participant AND track to the destination room makes the SFU fan both
    /// out to that room's subscribers — our Goose peer included. If the destination vantage already
    /// sees the publisher, don't touch the plane.
    /// </summary>
    private static async Task<bool> TryForwardVideoAsync(
        LiveKitRoomServiceClient? rooms, string sourceRoomName, string destRoomName,
        string destName, RtcLinkCounters counters, CancellationToken ct)
    {
        // Without a room service client or room names, the result is false, and video falls back
        // to the source-side pump.
        if (rooms == null || string.IsNullOrWhiteSpace(sourceRoomName) || string.IsNullOrWhiteSpace(destRoomName))
            return false;
        // Passing null skips the local-room fallback, so only the room service's participant list
        // is consulted.
        var identity = await FindPublisherIdentityAsync(rooms, sourceRoomName, null, ct);
        if (string.IsNullOrWhiteSpace(identity)) return false;
        var destParticipants = await rooms.ListParticipantsAsync(destRoomName, ct);
        // If the publisher is already present in the destination room, this counts as success, but
        // nothing is forwarded and nothing is counted.
        if (destParticipants.Any(p => string.Equals(p.Identity, identity, StringComparison.Ordinal)))
            return true;
        var ok = await rooms.ForwardParticipantAsync(sourceRoomName, identity, destRoomName, ct);
        if (ok) counters?.NoteSourceForward();
        return ok;
    }

    /// <summary>
    /// Prefers the room service listing, which carries participant attributes. It falls back to the
    /// local room's remote participants using identity alone, and returns null when neither yields
    /// a pick.
    /// </summary>
    private static async Task<string?> FindPublisherIdentityAsync(
        LiveKitRoomServiceClient? rooms, string sourceRoomName, Room? sourceRoom, CancellationToken ct)
    {
        if (rooms != null && !string.IsNullOrWhiteSpace(sourceRoomName))
        {
            var listed = await rooms.ListParticipantsAsync(sourceRoomName, ct);
            var fromRoom = IntercomSourceShare.PickPublisherIdentity(
                listed.Select(p => new IntercomSourceShare.PublisherHint(p.Identity, p.Attributes)));
            if (!string.IsNullOrWhiteSpace(fromRoom)) return fromRoom;
        }
        if (sourceRoom == null) return null;
        return IntercomSourceShare.PickPublisherIdentity(sourceRoom.RemoteParticipants.Values
            .Select(p => new IntercomSourceShare.PublisherHint(p.Identity ?? "")));
    }

    /// <summary>
    /// Demands publications of every non-loop participant currently in the room.
    /// </summary>
    private static void SubscribeExisting(Room room, bool includeAudio, bool includeVideo)
    {
        foreach (var remote in room.RemoteParticipants.Values)
        {
            if (IsLoopIdentity(remote.Identity ?? "")) continue;
            foreach (var pub in remote.TrackPublications.Values)
                if (pub is RemoteTrackPublication rpub)
                    SubscribeIfWanted(rpub, includeAudio, includeVideo);
        }
    }

    private static void SubscribeIfWanted(RemoteTrackPublication? pub, bool includeAudio, bool includeVideo)
    {
        if (pub is null) return;
        // Kind is classified by its text: a name containing video or audio, or the bare numbers 1
        // and 0. An unrecognised kind is wanted whenever either flag is set.
        var kind = (pub.Kind.ToString() ?? "").ToLowerInvariant();
        var isVideo = kind.Contains("video") || kind == "1";
        var isAudio = kind.Contains("audio") || kind == "0";
        var wanted = (isVideo && includeVideo) || (isAudio && includeAudio)
                     || (!isVideo && !isAudio && (includeAudio || includeVideo));
        // Demand receives the caller's flags, not the detected kind. For example, with audio only
        // enabled, a video publication is not wanted, while an audio one gets Demand(video: false,
        // audio: true).
        if (wanted) LiveKitHeadlessSubscribe.Demand(pub, video: includeVideo, audio: includeAudio);
    }

    /// <summary>
    /// The source vantage must stop taking the source's video once the SFU forward is up —
    /// it competes for the shared plane ("dual vantages").
    /// </summary>
    private static void UnsubscribeSourceVideo(Room room)
    {
        // Walks all non-loop participants, unsubscribing each publication that
        // LiveKitHeadlessSubscribe classifies as video and ignoring any failures.
        foreach (var remote in room.RemoteParticipants.Values)
        {
            if (IntercomSourceShare.IsLoopIdentity(remote.Identity ?? "")) continue;
            foreach (var pub in remote.TrackPublications.Values)
            {
                if (pub is RemoteTrackPublication rpub && LiveKitHeadlessSubscribe.IsVideoPublication(rpub))
                {
                    try { rpub.SetSubscribed(false); } catch { /* publication may be gone */ }
                }
            }
        }
    }

    /// <summary>
    /// Converts each received frame to gained 16-bit PCM. The first frame lazily creates and
    /// publishes the destination source, and every frame is captured into it.
    /// </summary>
    private async Task PumpAudioAsync(RemoteAudioTrack track, Room destRoom, Func<AudioSource?> getSource,
        Func<AudioSource, LocalAudioTrack> ensureTrack, float gain, CancellationToken ct)
    {
        try
        {
            using var stream = new AudioStream(track, SampleRate, 1);
            await foreach (var ev in stream.WithCancellation(ct))
            {
                var data = ev.Frame.DataBytes;
                // Samples are 16-bit, so for example 960 bytes give 480 samples, which is 10 ms at
                // 48 kHz mono. A trailing odd byte stays zero in pcm.
                var samples = data.Length / 2;
                if (samples <= 0) continue;
                var pcm = new byte[data.Length];
                for (var i = 0; i < samples; i++)
                {
                    // Reads a little-endian sample, scales it, and clamps it before writing it
                    // back. With a gain of 2.0, a sample of 20000 becomes 40000 and is clamped to
                    // 32767.
                    var v = (short)((data[i * 2 + 1] << 8) | data[i * 2]);
                    v = (short)Math.Clamp((int)(v * gain), short.MinValue, short.MaxValue);
                    pcm[i * 2] = (byte)(v & 0xFF);
                    pcm[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
                }

                var source = getSource();
                // The shared source is null only before the first publish. The factory stores the
                // source, so this branch runs once per bridge. If LocalParticipant is null, frames
                // are still captured, but the track is not published.
                if (source == null)
                {
                    source = new AudioSource(SampleRate, 1, 1000);
                    var localTrack = ensureTrack(source);
                    if (destRoom.LocalParticipant != null)
                        await destRoom.LocalParticipant.PublishTrackAsync(localTrack);
                }
                var frame = new AudioFrame(pcm, SampleRate, 1, samples);
                await source.CaptureFrameAsync(frame);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure ends the pump quietly at debug level; the caller's finally still
            // releases the audio gate.
            _logger.LogDebug(ex, "Source bridge audio pump ended");
        }
    }

    /// <summary>
    /// Publishes a local track sized from decoded frames. It replaces that track when
    /// ShouldUpgradePublishedSize asks for a larger size, and captures only frames that match the
    /// published size.
    /// </summary>
    private async Task PumpVideoAsync(RemoteVideoTrack track, Room destRoom, string destName,
        Func<VideoSource?> getSource, Func<LocalVideoTrack?> getTrack,
        Func<int, int, LocalVideoTrack> ensureTrack, Func<(int W, int H)> size,
        Stopwatch sw, CancellationToken ct)
    {
        try
        {
            await using var stream = new VideoStream(track);
            int frames = 0;
            // Counts both unusable frames and held tiny frames. That count goes to
            // ShouldHoldTinyFirstFrame, which uses it to decide whether to keep holding.
            int skipped = 0;
            await foreach (var ev in stream.WithCancellation(ct))
            {
                var frame = ev.Frame;
                // Buffers that cannot be made sense of — a stride
                // negotiation mid-stream (producer switching between streams), the very first
                // negotiated frame which can be zeroed, or genuinely corrupt data. Drop them,
                // and never size a VideoSource off one.
                if (!IntercomSourceVideoSize.IsUsableDecodedFrame(frame.Width, frame.Height))
                {
                    skipped++;
                    continue;
                }
                // Non-BGRA buffers are converted, because the destination source is created for
                // BGRA frames.
                var single = frame.Type == VideoBufferType.Bgra
                    ? frame.DataBytes
                    : frame.Convert(VideoBufferType.Bgra).DataBytes;

                // Size tracks the source's true decoded size (same rationale as the WHEP
                // subscriber): a fixed 1920x1080 track squashes the portrait portion of a
                // mixed vertical/horizontal feed.
                var source = getSource();
                // The last published size, or 0x0 before the first publish.
                var (curW, curH) = size();
                if (source == null)
                {
                    // Tiny 320x180(ish) first frame is the stream's simulcast-low rung — sizing the
                    // track off it fixed the slug at 320x180, which the old post-publish rebuild
                    // often failed to act on. Hold out for a full-size frame (or a few seconds).
                    if (IntercomSourceVideoSize.ShouldHoldTinyFirstFrame(frame.Width, frame.Height, skipped))
                    {
                        skipped++;
                        continue;
                    }
                    // The factory replaces the shared source, track and size. Both are re-read
                    // afterwards so this frame is captured into the new source.
                    var localTrack = ensureTrack(frame.Width, frame.Height);
                    if (destRoom.LocalParticipant != null)
                        await destRoom.LocalParticipant.PublishTrackAsync(localTrack, LiveKitVideoSimulcast.Options(frame.Width, frame.Height, 30));
                    source = getSource();
                    (curW, curH) = size();
                    _logger.LogInformation("Source bridge '{Name}' published video {W}x{H} simulcast=on (republish)",
                        destName, frame.Width, frame.Height);
                    RtcLinkCounters.Current.NoteSourceRepublish();
                }
                else if (IntercomSourceVideoSize.ShouldUpgradePublishedSize(curW, curH, frame.Width, frame.Height))
                {
                    // Explicit undersize recovery (320x180 → full) without a destination reconnect.
                    var oldW = curW;
                    var oldH = curH;
                    // The old track is unpublished by its sid and its source disposed before a
                    // replacement is published at the new frame size. Errors from either step are
                    // ignored.
                    var sid = getTrack()?.Sid;
                    if (!string.IsNullOrEmpty(sid) && destRoom.LocalParticipant != null)
                    {
                        try { await destRoom.LocalParticipant.UnpublishTrackAsync(sid!); }
                        catch { /* may already be gone */ }
                    }
                    try { getSource()?.Dispose(); } catch { }
                    var localTrack = ensureTrack(frame.Width, frame.Height);
                    if (destRoom.LocalParticipant != null)
                        await destRoom.LocalParticipant.PublishTrackAsync(localTrack, LiveKitVideoSimulcast.Options(frame.Width, frame.Height, 30));
                    source = getSource();
                    (curW, curH) = size();
                    _logger.LogInformation("Source bridge '{Name}' upgraded dest video {OldW}x{OldH} → {W}x{H} simulcast=on",
                        destName, oldW, oldH, frame.Width, frame.Height);
                }
                // Frames whose size differs from the published size, and that did not trigger an
                // upgrade, are dropped. The timestamp is in microseconds, so 2.5 s elapsed gives
                // 2,500,000.
                if (source != null && frame.Width == curW && frame.Height == curH)
                {
                    var outFrame = new VideoFrame(frame.Width, frame.Height, VideoBufferType.Bgra, single);
                    source.CaptureFrame(outFrame, (long)(sw.Elapsed.TotalMilliseconds * 1000.0));
                    frames++;
                    // Logs the first frame and then every 300th.
                    if (frames == 1 || frames % 300 == 0)
                        _logger.LogInformation("Source bridge '{Name}' video frames={Frames} {W}x{H}", destName, frames, frame.Width, frame.Height);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Non-cancellation failures end the pump, and the caller then releases the video gate.
            _logger.LogDebug(ex, "Source bridge video pump ended");
        }
    }
}
