using System.Diagnostics;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Media.TestPatterns;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Test video source in a LiveKit room: publishes one track of identity-bar frames (each watermarked with the
/// generator id and frame number) at a given frame rate.
/// </summary>
public sealed class IntercomVideoProbe : IAsyncDisposable
{
    private readonly Room _room;
    private readonly VideoSource _source;
    private readonly VideoTestPatternGenerator _generator;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ILogger _logger;

    public string Identity { get; }

    private IntercomVideoProbe(Room room, VideoSource source, VideoTestPatternGenerator generator, string identity, ILogger logger)
    {
        _room = room;
        _source = source;
        _generator = generator;
        Identity = identity;
        _logger = logger;
    }

    /// <summary>Connects to the room and publishes a <paramref name="width"/> x <paramref name="height"/> track.</summary>
    public static async Task<IntercomVideoProbe> ConnectAsync(
        string rtcUrl,
        string token,
        string identity,
        string generatorId,
        int width = 320,
        int height = 180,
        bool subscribe = false,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        logger ??= NullLogger.Instance;
        var generator = new VideoTestPatternGenerator(generatorId, width, height);
        var room = new Room();
        var source = new VideoSource(width, height);
        try
        {
            await room.ConnectAsync(rtcUrl, token, new RoomOptions { AutoSubscribe = subscribe }, ct);
            var track = source.CreateTrack("bars");
            await room.LocalParticipant!.PublishTrackAsync(track, LiveKitVideoSimulcast.Options(width, height, 30), ct);
        }
        catch
        {
            source.Dispose();
            try { await room.DisconnectAsync(); } catch { }
            throw;
        }
        logger.LogInformation("Video probe '{Identity}' connected ({W}x{H})", identity, width, height);
        return new IntercomVideoProbe(room, source, generator, identity, logger);
    }

    /// <summary>Publishes <paramref name="count"/> frames paced at <paramref name="fps"/>.</summary>
    public async Task PublishFramesAsync(int count, int fps, CancellationToken ct = default)
    {
        var interval = TimeSpan.FromSeconds(1.0 / Math.Clamp(fps, 1, 60));
        var start = _clock.Elapsed;
        for (var i = 0; i < count; i++)
        {
            var due = start + interval * i;
            var wait = due - _clock.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            ct.ThrowIfCancellationRequested();
            var frame = new VideoFrame(_generator.Width, _generator.Height, VideoBufferType.Bgra, _generator.NextBgra());
            _source.CaptureFrame(frame, (long)(_clock.Elapsed.TotalMilliseconds * 1000));
        }
        _logger.LogDebug("Video probe '{Identity}' sent {Count} frames", Identity, count);
    }

    public async ValueTask DisposeAsync()
    {
        try { await _room.DisconnectAsync(); } catch { /* best-effort */ }
        _source.Dispose();
    }
}
