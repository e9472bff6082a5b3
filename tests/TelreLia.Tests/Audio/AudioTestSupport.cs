using System.Collections.Concurrent;
using System.Diagnostics;
using NAudio.Wave;
using TelreLia.Io.Audio.Abstractions;

namespace TelreLia.Tests.Audio;

/// <summary>Files, tones and level measurement for the audio tests.</summary>
internal static class AudioTestSupport
{
    static AudioTestSupport()
    {
        // A systemd-started runner would make the engine treat the host as a headless service.
        Environment.SetEnvironmentVariable("INVOCATION_ID", null);
    }

    /// <summary>Ensures the environment fix above has run.</summary>
    public static void Init() { }

    /// <summary>A fresh temp folder for one test.</summary>
    public static string NewTempDir()
    {
        Init();
        var dir = Path.Combine(Path.GetTempPath(), "telrelia-audio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a 16-bit PCM WAV of consecutive sine segments (frequency, seconds), all at <paramref name="amplitude"/>.</summary>
    public static string WriteWav(string path, int sampleRate, int channels, float amplitude, params (double Hz, double Seconds)[] segments)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels));
        long n = 0;
        foreach (var (hz, seconds) in segments)
        {
            var frames = (int)(seconds * sampleRate);
            var block = new float[frames * channels];
            for (var f = 0; f < frames; f++, n++)
            {
                var v = (float)(amplitude * Math.Sin(2 * Math.PI * hz * n / sampleRate));
                for (var c = 0; c < channels; c++) block[f * channels + c] = v;
            }
            writer.WriteSamples(block, 0, block.Length);
        }
        return path;
    }

    /// <summary>Encodes <paramref name="wavPath"/> with ffmpeg to the format of <paramref name="outPath"/>'s extension.</summary>
    public static string Encode(string wavPath, string outPath)
    {
        var codec = Path.GetExtension(outPath) == ".ogg" ? "libvorbis" : "libmp3lame";
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-v", "error", "-y", "-i", wavPath, "-c:a", codec, "-q:a", "4", outPath })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(30_000)) { p.Kill(); throw new TimeoutException("ffmpeg did not finish"); }
        Assert.True(p.ExitCode == 0, "ffmpeg failed: " + err.Result);
        return outPath;
    }

    /// <summary>Amplitude of the <paramref name="hz"/> component of a mono signal (Goertzel).</summary>
    public static double ToneAmplitude(IReadOnlyList<float> samples, double hz, int sampleRate = 48000)
    {
        var w = 2 * Math.PI * hz / sampleRate;
        double s1 = 0, s2 = 0, coeff = 2 * Math.Cos(w);
        foreach (var x in samples)
        {
            var s0 = x + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        var power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
        return 2 * Math.Sqrt(Math.Max(0, power)) / samples.Count;
    }

    /// <summary>Takes every <paramref name="channels"/>-th sample starting at <paramref name="channel"/>.</summary>
    public static float[] Channel(IReadOnlyList<float> interleaved, int channels, int channel)
    {
        var result = new float[interleaved.Count / channels];
        for (var i = 0; i < result.Length; i++) result[i] = interleaved[i * channels + channel];
        return result;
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
}

/// <summary>Collects the first channel of an endpoint tap and measures a tone in it.</summary>
internal sealed class AudioToneProbe
{
    private readonly ConcurrentQueue<float> _samples = new();
    private volatile int _channels = 1;

    /// <summary>Tap callback: keeps the first channel of each interleaved block.</summary>
    public void OnSamples(float[] block, int count, int channels)
    {
        _channels = Math.Max(1, channels);
        for (var i = 0; i < count; i += _channels) _samples.Enqueue(block[i]);
    }

    /// <summary>Discards what came so far, waits for <paramref name="frames"/> new frames and returns the tone's amplitude in them.</summary>
    public async Task<double> MeasureAsync(double hz, int frames = 9600)
    {
        _samples.Clear();
        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _samples.Count >= frames, TimeSpan.FromSeconds(5)), "no capture");
        return AudioTestSupport.ToneAmplitude(_samples.Take(frames).ToList(), hz);
    }
}

/// <summary>A stereo sine source for a mixer bus.</summary>
internal sealed class AudioSineSource(double hz, float amplitude) : IAudioSource
{
    private long _frame;

    public string Id { get; } = Guid.NewGuid().ToString();
    public string Name => "sine";
    public AudioFormat Format { get; } = new(48000, 2, 32);
    public bool IsActive => true;

    public int Read(float[] buffer, int offset, int count)
    {
        for (var i = 0; i + 1 < count; i += 2, _frame++)
        {
            var v = (float)(amplitude * Math.Sin(2 * Math.PI * hz * _frame / 48000));
            buffer[offset + i] = v;
            buffer[offset + i + 1] = v;
        }
        return count;
    }
}
