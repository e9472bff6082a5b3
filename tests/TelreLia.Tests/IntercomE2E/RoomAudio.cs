using System.Collections.Concurrent;
using LiveKit.Rtc;

namespace TelreLia.Tests.IntercomE2E;

/// <summary>Publishes test tones into a room and tells which tones a room hears, per publishing identity.</summary>
internal sealed class RoomAudio
{
    private const int Rate = 48000;
    private readonly ConcurrentDictionary<string, List<float>> _heard = new();

    /// <summary>Starts collecting (48 kHz mono) every audio track <paramref name="room"/> subscribes to; attach before connecting.</summary>
    public RoomAudio(Room room)
    {
        room.TrackSubscribed += (_, e) =>
        {
            if (e.Track is not RemoteAudioTrack track) return;
            var samples = _heard.GetOrAdd(e.Participant?.Identity ?? "?", _ => new List<float>());
            _ = Task.Run(async () =>
            {
                using var stream = new AudioStream(track, Rate, 1);
                await foreach (var frame in stream)
                {
                    var pcm = frame.Frame.DataBytes;
                    lock (samples)
                        for (var i = 0; i + 1 < pcm.Length; i += 2)
                            samples.Add(BitConverter.ToInt16(pcm, i) / 32768f);
                }
            });
        };
    }

    /// <summary>
    /// Publishes a <paramref name="hz"/> sine (amplitude 0.3) on an audio track named <paramref name="name"/> until
    /// cancelled; with <paramref name="burstSeconds"/> the tone sounds for that long, then as long silent, in turns.
    /// </summary>
    public static async Task<Task> PublishToneAsync(Room room, string name, double hz, CancellationToken ct, double burstSeconds = 0)
    {
        var burst = (long)(burstSeconds * Rate);
        var source = new AudioSource(Rate, 1, queueSizeMs: 100);
        await room.LocalParticipant!.PublishTrackAsync(LocalAudioTrack.Create(name, source), null, ct);
        return Task.Run(async () =>
        {
            var frame = new byte[Rate / 100 * 2];
            long n = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    for (var i = 0; i < frame.Length / 2; i++, n++)
                        BitConverter.TryWriteBytes(frame.AsSpan(i * 2), burst > 0 && n / burst % 2 == 1
                            ? (short)0
                            : (short)(0.3 * 32767 * Math.Sin(2 * Math.PI * hz * n / Rate)));
                    await source.CaptureFrameAsync(new AudioFrame(frame, Rate, 1, Rate / 100), ct);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or ObjectDisposedException) { }
        });
    }

    /// <summary>True once the last 0.1 s heard from <paramref name="identity"/> carries a clear <paramref name="hz"/> tone, false after <paramref name="within"/>.</summary>
    public async Task<bool> HearsAsync(string identity, double hz, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (DateTime.UtcNow < deadline)
        {
            if (Level(identity, hz) > 0.1) return true;
            await Task.Delay(50);
        }
        return false;
    }

    /// <summary>Forgets what was heard from <paramref name="identity"/>, waits <paramref name="window"/> and tells whether a <paramref name="hz"/> tone arrived meanwhile.</summary>
    public async Task<bool> HeardDuringAsync(string identity, double hz, TimeSpan window)
    {
        if (_heard.TryGetValue(identity, out var samples))
            lock (samples) samples.Clear();
        await Task.Delay(window);
        return Level(identity, hz) > 0.1;
    }

    /// <summary>Amplitude of the <paramref name="hz"/> component of the last 0.1 s heard from <paramref name="identity"/> (Goertzel).</summary>
    private double Level(string identity, double hz)
    {
        if (!_heard.TryGetValue(identity, out var heard)) return 0;
        float[] last;
        lock (heard)
        {
            if (heard.Count < Rate / 10) return 0;
            last = heard.GetRange(heard.Count - Rate / 10, Rate / 10).ToArray();
        }
        double s1 = 0, s2 = 0, coeff = 2 * Math.Cos(2 * Math.PI * hz / Rate);
        foreach (var x in last)
        {
            var s0 = x + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        return 2 * Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - coeff * s1 * s2)) / last.Length;
    }
}
