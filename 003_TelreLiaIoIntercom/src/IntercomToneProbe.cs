using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio.Signaling;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Test audio source in a LiveKit room: publishes one mono track and plays text into it as DTMF tones at real time.
/// </summary>
public sealed class IntercomToneProbe : IAsyncDisposable
{
    public const int SampleRate = 48_000;

    /// <summary>10 ms frames.</summary>
    private const int FrameSamples = SampleRate / 100;

    private readonly Room _room;
    private readonly AudioSource _source;
    private readonly ILogger _logger;

    public string Identity { get; }

    private IntercomToneProbe(Room room, AudioSource source, string identity, ILogger logger)
    {
        _room = room;
        _source = source;
        Identity = identity;
        _logger = logger;
    }

    /// <summary>Connects to the room and publishes the tone track.</summary>
    public static async Task<IntercomToneProbe> ConnectAsync(
        string rtcUrl,
        string token,
        string identity,
        bool subscribe = false,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        logger ??= NullLogger.Instance;
        var room = new Room();
        // A short queue keeps the tones close to real time.
        var source = new AudioSource(SampleRate, 1, 100);
        try
        {
            await room.ConnectAsync(rtcUrl, token, new RoomOptions { AutoSubscribe = subscribe }, ct);
            var track = LocalAudioTrack.Create("tone", source);
            await room.LocalParticipant!.PublishTrackAsync(track, null, ct);
        }
        catch
        {
            source.Dispose();
            try { await room.DisconnectAsync(); } catch { }
            throw;
        }
        logger.LogInformation("Tone probe '{Identity}' connected", identity);
        return new IntercomToneProbe(room, source, identity, logger);
    }

    /// <summary>Plays <paramref name="text"/> as DTMF symbols, each tone <paramref name="toneSeconds"/> long; returns once it has been sent.</summary>
    public async Task PlayTextAsync(string text, float toneSeconds = 0.1f, CancellationToken ct = default)
    {
        var encoder = new DtmfEncoder(SampleRate) { SymbolDuration = TimeSpan.FromSeconds(toneSeconds) };
        var pcm = DtmfEncoder.ToPcm16(encoder.EncodeText(text));
        for (var offset = 0; offset < pcm.Length; offset += FrameSamples)
        {
            ct.ThrowIfCancellationRequested();
            var frame = new byte[FrameSamples * 2];
            var count = Math.Min(FrameSamples, pcm.Length - offset);
            Buffer.BlockCopy(pcm, offset * 2, frame, 0, count * 2);
            await _source.CaptureFrameAsync(new AudioFrame(frame, SampleRate, 1, FrameSamples), ct);
        }
        _logger.LogDebug("Tone probe '{Identity}' played {Samples} samples", Identity, pcm.Length);
    }

    public async ValueTask DisposeAsync()
    {
        try { await _room.DisconnectAsync(); } catch { /* best-effort */ }
        _source.Dispose();
    }
}
