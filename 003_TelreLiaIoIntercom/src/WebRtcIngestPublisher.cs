/*
 * Forwards decoded ingest video and audio into a LiveKit room as a single publishing participant.
 * Producers call SubmitVideo and SubmitAudio, which queue frames in bounded channels that discard
 * the oldest entry when full. ConnectAsync joins the room and then starts one pump task per stream
 * to read its channel. Each pump creates its source and track from the first frame it accepts and
 * publishes it; the video pump replaces its track when ShouldUpgradePublishedSize returns true.
 * Room events update _sessionLive, which IsConnected reads, and DisposeAsync completes both
 * channels, unpublishes, disposes the sources and disconnects.
 */
using TelreLia.Core.Intercom;
using TelreLia.Io.Media.Ingest;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Publishes ingest frames to a LiveKit room.
/// <para>
/// Video frames arrive as packed BGRA with microsecond timestamps. Until the
/// VideoSource exists, frames that are not usable picture sizes are skipped, so the
/// source is created at real picture geometry. The video track is published with
/// simulcast on. Audio is Int16 PCM passed through as is.
/// </para>
/// </summary>
internal sealed class WebRtcIngestPublisher : IAsyncDisposable
{
    private readonly ILogger _logger;
    private Room? _room;
    private VideoSource? _videoSource;
    private AudioSource? _audioSource;
    private LocalVideoTrack? _videoTrack;
    private LocalAudioTrack? _audioTrack;
    /// <summary>
    /// Size the current VideoSource was created at; frames of any other size are not captured.
    /// </summary>
    private int _videoWidth;
    private int _videoHeight;
    /// <summary>
    /// Set after a successful connect or on ConnConnected, cleared by event handlers only under the
    /// latch and room checks, and always cleared on dispose.
    /// </summary>
    private bool _sessionLive;

    /// <summary>
    /// True only while the session is marked live and the room has a local participant to publish
    /// through.
    /// </summary>
    public bool IsConnected => _sessionLive && _room?.LocalParticipant is not null;
    public string RoomName { get; }
    public string Identity { get; }

    /// <summary>
    /// Small per-stream hand-off queues, drop-oldest so decode can never back up
    /// transport. Video keeps only ~4 frames of slack.
    /// </summary>
    private readonly Channel<IngestVideoFrame> _video = Channel.CreateBounded<IngestVideoFrame>(
        new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    /// <summary>
    /// Audio gets a deeper queue of 32 frames against video's 4; each channel has one reader, its
    /// pump.
    /// </summary>
    private readonly Channel<IngestAudioFrame> _audio = Channel.CreateBounded<IngestAudioFrame>(
        new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    /// <summary>
    /// Shared by both room event handlers, which consult it before clearing _sessionLive.
    /// </summary>
    private readonly LiveKitConnectDropLatch _drop = new();

    public WebRtcIngestPublisher(string roomName, string identity, ILogger logger)
    {
        RoomName = roomName;
        Identity = identity;
        _logger = logger;
    }

    /// <summary>Producer API for the ingest manager (non-blocking).</summary>
    public void SubmitVideo(IngestVideoFrame frame) => _video.Writer.TryWrite(frame);

    /// <summary>Producer API for the ingest manager (non-blocking).</summary>
    public void SubmitAudio(IngestAudioFrame frame) => _audio.Writer.TryWrite(frame);

    /// <summary>
    /// The pumps start only here, so frames submitted earlier wait in the queues, keeping only the
    /// newest 4 video and 32 audio frames. Handlers are attached before connecting so state changes
    /// raised during the connect are seen.
    /// </summary>
    public async Task ConnectAsync(string rtcUrl, string token, CancellationToken ct)
    {
        _room = new Room();
        _room.Disconnected += OnDisconnected;
        _room.ConnectionStateChanged += OnConnectionStateChanged;
        await _room.ConnectAsync(rtcUrl, token, new RoomOptions
        {
            AutoSubscribe = false, // publish-only lease
            // Dynacast requires simulcast, enabled on the video track below.
            Dynacast = true,
        }, default);
        // If the room does not report connected after the await, _sessionLive stays false until a
        // ConnConnected event arrives.
        if (_room.IsConnected)
        {
            _drop.MarkConnected();
            _sessionLive = true;
        }
        _logger.LogInformation("Ingest publisher '{Identity}' joined {Room}", Identity, RoomName);
        // The pumps are not awaited; only ct stops them, and an exception inside a pump is logged
        // and ends that pump.
        _ = Task.Run(() => PumpVideoAsync(ct), ct);
        _ = Task.Run(() => PumpAudioAsync(ct), ct);
    }

    /// <summary>
    /// A disconnect event clears _sessionLive only when the latch, given true, reports a drop and
    /// the room itself no longer reports connected.
    /// </summary>
    private void OnDisconnected(object? sender, DisconnectReason reason)
    {
        if (!_drop.IsDrop(true))
        {
            return;
        }
        if (_room?.IsConnected != true)
        {
            _sessionLive = false;
        }
    }

    private void OnConnectionStateChanged(object? sender, ConnectionState state)
    {
        // A reconnect marks the latch connected again and restores _sessionLive.
        if (state == ConnectionState.ConnConnected)
        {
            _drop.MarkConnected();
            _sessionLive = true;
            return;
        }
        // Other states reach the latch with a flag that is true only for ConnDisconnected; a
        // non-drop result leaves _sessionLive unchanged.
        if (!_drop.IsDrop(state == ConnectionState.ConnDisconnected)) return;
        if (_room?.IsConnected != true)
        {
            _sessionLive = false;
        }
    }

    private async Task PumpVideoAsync(CancellationToken ct)
    {
        // Counts frames held back before the first source exists and is passed to
        // ShouldHoldTinyFirstFrame; it is never reset.
        var tinySkipped = 0;
        try
        {
            await foreach (var frame in _video.Reader.ReadAllAsync(ct))
            {
                if (_videoSource is null)
                {
                    // Skip leading picture probes so the source is pinned to real
                    // picture geometry.
                    if (!IntercomSourceVideoSize.IsUsableDecodedFrame(frame.Width, frame.Height) ||
                        IntercomSourceVideoSize.ShouldHoldTinyFirstFrame(frame.Width, frame.Height, tinySkipped))
                    {
                        tinySkipped++;
                        continue;
                    }
                    // The size is stored before publishing so the capture check below accepts this
                    // same frame.
                    _videoWidth = frame.Width;
                    _videoHeight = frame.Height;
                    _videoSource = new VideoSource(frame.Width, frame.Height);
                    _videoTrack = _videoSource.CreateTrack("ingest-video");
                    // Without a local participant the track is created but not published, yet
                    // frames are still captured into the source.
                    if (_room?.LocalParticipant is not null)
                    {
                        await _room.LocalParticipant
                            .PublishTrackAsync(_videoTrack, LiveKitVideoSimulcast.Options(frame.Width, frame.Height, 30));
                    }
                    _logger.LogInformation("Ingest video track published {W}x{H} simulcast=on", frame.Width, frame.Height);
                    if (RtcLinkCounters.Current.NoteLayer($"{frame.Width}x{frame.Height}"))
                    {
                        _logger.LogInformation("Ingest picture layer now {W}x{H}", frame.Width, frame.Height);
                    }
                }
                else if (IntercomSourceVideoSize.ShouldUpgradePublishedSize(_videoWidth, _videoHeight, frame.Width, frame.Height))
                {
                    // The source was published at a smaller size; unpublish it and
                    // recreate the source and track at the larger size.
                    var oldW = _videoWidth;
                    var oldH = _videoHeight;
                    // The old Sid is read before _videoTrack is replaced; unpublish and dispose
                    // failures are swallowed so the upgrade still goes ahead.
                    var oldSid = _videoTrack?.Sid;
                    if (!string.IsNullOrEmpty(oldSid) && _room?.LocalParticipant is not null)
                    {
                        try { await _room.LocalParticipant.UnpublishTrackAsync(oldSid!); } catch { }
                    }
                    try { _videoSource.Dispose(); } catch { }
                    _videoWidth = frame.Width;
                    _videoHeight = frame.Height;
                    _videoSource = new VideoSource(frame.Width, frame.Height);
                    _videoTrack = _videoSource.CreateTrack("ingest-video");
                    if (_room?.LocalParticipant is not null)
                    {
                        await _room.LocalParticipant
                            .PublishTrackAsync(_videoTrack, LiveKitVideoSimulcast.Options(frame.Width, frame.Height, 30));
                    }
                    _logger.LogInformation("Ingest video track upgraded {OldW}x{OldH} → {W}x{H} simulcast=on", oldW, oldH, frame.Width, frame.Height);
                }

                // Only frames matching the published size are captured.
                if (_videoSource is not null && frame.Width == _videoWidth && frame.Height == _videoHeight)
                {
                    // Frames of another size are dropped, not scaled: with the source at 1280x720,
                    // a 640x360 frame that triggers no upgrade is skipped. TimestampUs passes
                    // through unchanged.
                    var rtcFrame = new VideoFrame(
                        frame.Width, frame.Height, VideoBufferType.Bgra, frame.Bgra, null);
                    _videoSource.CaptureFrame(rtcFrame, frame.TimestampUs, VideoRotation._0);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure ends the video pump for the rest of the session; nothing restarts
            // it.
            _logger.LogWarning(ex, "Ingest video pump ended");
        }
    }

    private async Task PumpAudioAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var frame in _audio.Reader.ReadAllAsync(ct))
            {
                if (_audioSource is null)
                {
                    // The source is created with the channel count the frames carry, so the
                    // frame below passing frame.Channels matches it.
                    var channels = Math.Max(frame.Channels, 1);
                    // Sample rate and channel count come from the first frame only; a frame
                    // reporting 0 channels yields a 1-channel source.
                    _audioSource = new AudioSource(frame.SampleRate, channels, 1000);
                    _audioTrack = LocalAudioTrack.Create("ingest-audio", _audioSource);
                    if (_room?.LocalParticipant is not null)
                    {
                        await _room.LocalParticipant
                            .PublishTrackAsync(_audioTrack, null);
                    }
                    _logger.LogInformation("Ingest audio track published {Rate}Hz {Ch}ch", frame.SampleRate, channels);
                }

                // Each frame is built with its own rate, channel count and sample count, and the
                // capture is awaited, so audio goes out one frame at a time in queue order.
                var rtcFrame = new AudioFrame(frame.Pcm16, frame.SampleRate, frame.Channels, frame.SampleCount, null);
                await _audioSource.CaptureFrameAsync(rtcFrame);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Audio pump failures are logged at debug level, below the video pump's warning.
            _logger.LogDebug(ex, "Ingest audio pump ended");
        }
    }

    /// <summary>
    /// Completing both writers first lets each pump's ReadAllAsync loop end once queued frames are
    /// drained, and makes later submits return without queuing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _video.Writer.TryComplete();
        _audio.Writer.TryComplete();
        try
        {
            // Tracks are unpublished before their sources are disposed and the room is
            // disconnected; a failed unpublish skips the rest of this block, while each later step
            // runs in its own try.
            if (_room?.LocalParticipant is not null)
            {
                if (!string.IsNullOrEmpty(_videoTrack?.Sid))
                {
                    await _room.LocalParticipant.UnpublishTrackAsync(_videoTrack!.Sid!);
                }
                if (!string.IsNullOrEmpty(_audioTrack?.Sid))
                {
                    await _room.LocalParticipant.UnpublishTrackAsync(_audioTrack!.Sid!);
                }
            }
        }
        catch
        {
        }
        try { _videoSource?.Dispose(); } catch { }
        try { _audioSource?.Dispose(); } catch { }
        try
        {
            if (_room is not null)
            {
                await _room.DisconnectAsync();
            }
        }
        catch
        {
        }
        // Cleared last, so IsConnected is false after dispose whatever events fired during
        // teardown.
        _sessionLive = false;
    }
}
