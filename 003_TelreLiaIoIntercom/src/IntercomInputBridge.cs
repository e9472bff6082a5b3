/*
 * Captures interleaved float audio from an intercom endpoint and publishes it to a LiveKit room as
 * 48 kHz 16-bit PCM. It does this either as one mono-or-stereo track or as one mono track per
 * channel in a slice. Both paths follow the same steps. A tap on the endpoint copies each
 * callback's samples into a bounded queue. A single reader walks the queued chunks one interleaved
 * frame at a time and packs them into 10 ms frames for the audio sources. The tap must be added
 * before connecting, and it is removed only after the room is disconnected and the sources are
 * disposed.
 */
using TelreLia.Io.Audio;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Streams an intercom <see cref="IAudioCaptureEndpoint"/> to the LiveKit room as published
/// audio tracks.
/// </summary>
public sealed class IntercomInputBridge
{
    private const int SampleRate = 48_000;
    /// <summary>
    /// At 48 kHz, each pushed frame carries 10 ms of audio per channel.
    /// </summary>
    private const int FrameMs = 10;
    private const int FrameSamplesPerChannel = SampleRate * FrameMs / 1000; // 480

    private readonly ILogger _logger;

    public IntercomInputBridge(ILogger logger) => _logger = logger;

    /// <summary>
    /// Connects, publishes one track and pumps the endpoint's captured audio into it until
    /// <paramref name="ct"/> is cancelled. Up to the first two channels of the endpoint are
    /// carried as the track's channels at <paramref name="gain"/>.
    /// </summary>
    public Task RunAsync(
        string rtcUrl,
        string token,
        string trackName,
        IAudioCaptureEndpoint endpoint,
        float gain,
        CancellationToken ct)
        => RunSingleTrackAsync(rtcUrl, token, trackName, endpoint, gain, ct);

    /// <summary>
    /// Publishes one mono track per endpoint channel in the slice and pumps each captured
    /// channel straight through at <paramref name="gain"/>, without mixing.
    /// </summary>
    public async Task RunMappedTracksAsync(
        string rtcUrl,
        string token,
        IAudioCaptureEndpoint endpoint,
        float gain,
        int startChannel,
        int channelCount,
        CancellationToken ct)
    {
        // If the slice does not fit the endpoint, this throws before any room, source or tap is
        // created, so nothing needs cleaning up.
        if (!AudioChannelSlice.TryNormalize(startChannel, channelCount, endpoint.Channels,
                out var startIndex, out var width, out _))
        {
            throw new InvalidOperationException(
                $"Channel slice {startChannel}+{channelCount} is past '{endpoint.Name}' ({endpoint.Channels} captured channels). " +
                "Increase the I/O endpoint channel count, then retry.");
        }

        var room = new Room();
        var sources = new AudioSource[width];
        var tracks = new LocalAudioTrack[width];
        for (var i = 0; i < width; i++)
        {
            sources[i] = new AudioSource(SampleRate, 1, 1000);
            // Track numbers are one-based, so startIndex 2 with i 0 gives track 3.
            var number = startIndex + i + 1;
            tracks[i] = LocalAudioTrack.Create(AudioChannelSlice.TrackName(number), sources[i]);
        }

        // The queue holds at most 64 chunks. If the reader falls behind, the oldest chunk is
        // discarded, so TryWrite in the tap does not block the capture callback.
        var queue = System.Threading.Channels.Channel.CreateBounded<float[]>(
            new System.Threading.Channels.BoundedChannelOptions(64)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });
        // The first count samples are copied into a new array, so each queued chunk is independent
        // of the array the callback passes in.
        var tap = endpoint.AddTap((samples, count) =>
        {
            var copy = new float[count];
            Array.Copy(samples, copy, count);
            queue.Writer.TryWrite(copy);
        });

        try
        {
            _logger.LogInformation(
                "Input bridge connecting: endpoint '{Endpoint}' ch {Start}+{Width} → {Width} WebRTC audio tracks",
                endpoint.Name, startChannel, width, width);
            // Connect and publish run without the cancellation token, so ct is observed only by
            // the read loop.
            await room.ConnectAsync(rtcUrl, token,
                new RoomOptions { AutoSubscribe = false }, default);
            try
            {
                if (room.LocalParticipant != null)
                {
                    for (var i = 0; i < tracks.Length; i++)
                    {
                        await room.LocalParticipant.PublishTrackAsync(tracks[i], null, default);
                    }
                }

                _logger.LogInformation(
                    "Input bridge publishing {Count} tracks ({First}–{Last})",
                    width,
                    AudioChannelSlice.TrackName(startIndex + 1),
                    AudioChannelSlice.TrackName(startIndex + width));

                // A channel count of zero or less is treated as 1, which keeps the stride positive
                // and the loop advancing.
                var endpointChannels = Math.Max(1, endpoint.Channels);
                var frameBytes = new byte[width][];
                for (var i = 0; i < width; i++)
                {
                    // Each channel gets its own buffer of 480 samples at 2 bytes each, so 960
                    // bytes.
                    frameBytes[i] = new byte[FrameSamplesPerChannel * 2];
                }
                var filled = 0;
                // When ct is cancelled, ReadAllAsync throws, and the finally blocks disconnect and
                // release the sources.
                await foreach (var chunk in queue.Reader.ReadAllAsync(ct))
                {
                    if (!endpoint.IsOpen)
                    {
                        throw new InvalidOperationException($"Audio input endpoint '{endpoint.Name}' closed");
                    }
                    var frame = 0;
                    // Only whole interleaved frames are read. A trailing partial frame in a chunk
                    // is not carried into the next chunk.
                    while (frame + endpointChannels <= chunk.Length)
                    {
                        for (var i = 0; i < width; i++)
                        {
                            // Gain is applied before the cast, and the result is clamped to the
                            // 16-bit range. For example, 0.5 at gain 1 gives 16383, while 0.8 at
                            // gain 2 gives 52427, which is clamped to 32767.
                            var sample = (short)Math.Clamp(
                                (int)(chunk[frame + startIndex + i] * gain * 32767f), short.MinValue, short.MaxValue);
                            // Here filled counts samples per channel, so the same byte offset is
                            // used in every channel's buffer. Each sample is written low byte
                            // first.
                            var o = filled * 2;
                            frameBytes[i][o] = (byte)(sample & 0xFF);
                            frameBytes[i][o + 1] = (byte)((sample >> 8) & 0xFF);
                        }
                        filled++;
                        if (filled == FrameSamplesPerChannel)
                        {
                            // All channels' frames are pushed together and awaited as a group, so
                            // the tracks stay aligned frame by frame.
                            var pushes = new Task[width];
                            for (var i = 0; i < width; i++)
                            {
                                var audioFrame = new AudioFrame(
                                    frameBytes[i], SampleRate, 1, FrameSamplesPerChannel);
                                pushes[i] = sources[i].CaptureFrameAsync(audioFrame, default);
                                // A fresh buffer replaces the one just handed to the frame, so
                                // later samples never overwrite data that is already queued for
                                // the source.
                                frameBytes[i] = new byte[FrameSamplesPerChannel * 2];
                            }
                            await Task.WhenAll(pushes);
                            filled = 0;
                        }
                        frame += endpointChannels;
                    }
                }
            }
            finally
            {
                // Teardown errors are swallowed, so an exception thrown from the loop is not
                // masked by disconnect or dispose failures.
                try { await room.DisconnectAsync(); } catch { }
                for (var i = 0; i < sources.Length; i++)
                {
                    try { sources[i].Dispose(); } catch { }
                }
            }
        }
        finally
        {
            // The tap is removed on every exit, including a failed connect, so no more chunks are
            // queued after the bridge stops.
            tap?.Dispose();
        }
    }

    private async Task RunSingleTrackAsync(
        string rtcUrl,
        string token,
        string trackName,
        IAudioCaptureEndpoint endpoint,
        float gain,
        CancellationToken ct)
    {
        var endpointChannels = Math.Max(1, endpoint.Channels);
        // The track is mono for a one-channel endpoint and stereo otherwise. Any channels past the
        // second are skipped.
        var sourceChannels = Math.Min(2, endpointChannels);

        var room = new Room();
        var source = new AudioSource(SampleRate, sourceChannels, 1000);
        var track = LocalAudioTrack.Create(trackName, source);

        var queue = System.Threading.Channels.Channel.CreateBounded<float[]>(
            new System.Threading.Channels.BoundedChannelOptions(64)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });
        var tap = endpoint.AddTap((samples, count) =>
        {
            var copy = new float[count];
            Array.Copy(samples, copy, count);
            queue.Writer.TryWrite(copy);
        });

        try
        {
            _logger.LogInformation(
                "Input bridge connecting: endpoint '{Endpoint}' → track '{Track}' ({Channels}ch intercom feed)",
                endpoint.Name, trackName, sourceChannels);
            await room.ConnectAsync(rtcUrl, token,
                new RoomOptions { AutoSubscribe = false }, default);
            try
            {
                if (room.LocalParticipant != null)
                {
                    await room.LocalParticipant.PublishTrackAsync(track, null, default);
                }

                _logger.LogInformation("Input bridge publishing track '{Track}'", trackName);

                // One interleaved buffer holds 480 samples per channel. In stereo that is 480 × 2
                // × 2 = 1920 bytes.
                var frameBytes = new byte[FrameSamplesPerChannel * sourceChannels * 2];
                // Unlike the mapped path, filled here counts bytes, not samples.
                var filled = 0;
                await foreach (var chunk in queue.Reader.ReadAllAsync(ct))
                {
                    if (!endpoint.IsOpen)
                    {
                        throw new InvalidOperationException($"Audio input endpoint '{endpoint.Name}' closed");
                    }
                    var frame = 0;
                    while (frame + endpointChannels <= chunk.Length)
                    {
                        // Only the first sourceChannels values of each frame are read, and the
                        // stride is still the full endpoint width. With an 8-channel endpoint,
                        // channels 0 and 1 are taken and frame advances by 8.
                        for (var c = 0; c < sourceChannels; c++)
                        {
                            var sample = (short)Math.Clamp(
                                (int)(chunk[frame + c] * gain * 32767f), short.MinValue, short.MaxValue);
                            frameBytes[filled] = (byte)(sample & 0xFF);
                            frameBytes[filled + 1] = (byte)((sample >> 8) & 0xFF);
                            filled += 2;
                        }
                        // The frame is full once every channel has 480 samples. The buffer is then
                        // pushed and replaced, for the same reason as in the mapped path.
                        if (filled == frameBytes.Length)
                        {
                            var audioFrame = new AudioFrame(
                                frameBytes, SampleRate, sourceChannels, FrameSamplesPerChannel);
                            await source.CaptureFrameAsync(audioFrame, default);
                            frameBytes = new byte[FrameSamplesPerChannel * sourceChannels * 2];
                            filled = 0;
                        }
                        frame += endpointChannels;
                    }
                }
            }
            finally
            {
                try { await room.DisconnectAsync(); } catch { }
                try { source.Dispose(); } catch { }
            }
        }
        finally
        {
            tap?.Dispose();
        }
    }
}
