using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Tests.AudioNetwork;

/// <summary>Files, tones, waiting and packet capture for the network audio tests.</summary>
internal static class AudioNetSupport
{
    /// <summary>A fresh temp folder for one test.</summary>
    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "telrelia-audionet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a 48 kHz stereo 16-bit WAV holding a sine of <paramref name="hz"/>.</summary>
    public static string WriteTone(string path, double hz, double seconds, float amplitude = 0.5f)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(48000, 16, 2));
        var frames = (int)(seconds * 48000);
        var block = new float[frames * 2];
        for (var f = 0; f < frames; f++)
            block[f * 2] = block[f * 2 + 1] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * f / 48000));
        writer.WriteSamples(block, 0, block.Length);
        return path;
    }

    /// <summary>Amplitude of the <paramref name="hz"/> component of a mono signal (Goertzel).</summary>
    public static double ToneAmplitude(IReadOnlyList<float> samples, double hz, int sampleRate = 48000)
    {
        var coeff = 2 * Math.Cos(2 * Math.PI * hz / sampleRate);
        double s1 = 0, s2 = 0;
        foreach (var x in samples)
        {
            var s0 = x + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        return 2 * Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - coeff * s1 * s2)) / samples.Count;
    }

    /// <summary>Root mean square of a block.</summary>
    public static double Rms(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        foreach (var s in samples) sum += s * s;
        return samples.Length == 0 ? 0 : Math.Sqrt(sum / samples.Length);
    }

    /// <summary>Polls <paramref name="condition"/> until it holds or <paramref name="timeout"/> passes.</summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed > timeout) return false;
            await Task.Delay(20);
        }
        return true;
    }

    /// <summary>An engine and the player service over it, as the program joins them (no local device needed for network sinks).</summary>
    public static (AudioEngine Engine, PlayerService Players, ServiceProvider Services) NewPlayout(Action<IServiceCollection>? configure = null,
        ISpatialService? spatial = null, SpatialAudioRouter? router = null)
    {
        var collection = new ServiceCollection();
        configure?.Invoke(collection);
        var services = collection.BuildServiceProvider();
        var engine = new AudioEngine(NullLogger<AudioEngine>.Instance);
        var players = new PlayerService(services.GetRequiredService<IServiceScopeFactory>(), engine, spatial, router);
        return (engine, players, services);
    }
}

/// <summary>Collects the first channel of interleaved blocks handed to a capture tap.</summary>
internal sealed class AudioNetToneProbe(int channels)
{
    private readonly ConcurrentQueue<float> _samples = new();

    /// <summary>Tap callback.</summary>
    public void OnSamples(float[] block, int count)
    {
        for (var i = 0; i < count; i += channels) _samples.Enqueue(block[i]);
    }

    /// <summary>Forgets what was heard so far.</summary>
    public void Clear() => _samples.Clear();

    /// <summary>Waits for <paramref name="frames"/> frames after the first non-silent one and returns the tone's amplitude in them.</summary>
    public async Task<double> MeasureAsync(double hz, int frames = 9600)
    {
        Assert.True(await AudioNetSupport.WaitUntilAsync(() => _samples.Count(s => Math.Abs(s) > 0.01f) >= frames, TimeSpan.FromSeconds(8)),
            "no tone arrived");
        var audible = _samples.SkipWhile(s => Math.Abs(s) <= 0.01f).Take(frames).ToList();
        return AudioNetSupport.ToneAmplitude(audible, hz);
    }
}

/// <summary>Captures the IP headers of UDP datagrams to one port (a raw socket inside the test's namespace).</summary>
internal sealed class AudioNetUdpCapture : IDisposable
{
    private readonly Socket _raw;

    public AudioNetUdpCapture(AudioNetNamespace ns)
    {
        _raw = ns.Invoke(() => new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp));
    }

    /// <summary>The IP time-to-live of the first datagram seen to <paramref name="port"/>.</summary>
    public async Task<int> TtlOfFirstDatagramToAsync(int port)
    {
        var buffer = new byte[65536];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var n = await _raw.ReceiveAsync(buffer, SocketFlags.None, cts.Token);
            var ihl = (buffer[0] & 0x0F) * 4;
            if (n >= ihl + 8 && (buffer[ihl + 2] << 8 | buffer[ihl + 3]) == port)
                return buffer[8];
        }
    }

    public void Dispose() => _raw.Dispose();
}
