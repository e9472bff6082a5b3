// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
using System.Diagnostics;

namespace PortAudioSharp;

/// <summary>
/// The one duplex device: a clock running at 48 kHz and a bus of frames on that clock. What output streams
/// write for a frame is summed on the bus; input streams read the bus back once the frame has played.
/// </summary>
internal static class LoopbackDevice
{
    public const int Index = 0;
    public const int SampleRate = 48000;
    public const int Channels = 8;

    /// <summary>How long after a frame plays an input stream reads it, so late writers still reach the bus.</summary>
    public const int InputDelayFrames = SampleRate / 10;

    private const int BusFrames = SampleRate * 2;

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object BusLock = new();
    private static readonly float[] Bus = new float[BusFrames * Channels];
    private static readonly long[] BusFrameAt = CreateFrameIndex();

    public static readonly DeviceInfo Info = new()
    {
        name = "Loopback Duplex",
        hostApi = 0,
        maxInputChannels = Channels,
        maxOutputChannels = Channels,
        defaultLowInputLatency = 0.01,
        defaultLowOutputLatency = 0.01,
        defaultHighInputLatency = (double)InputDelayFrames / SampleRate,
        defaultHighOutputLatency = (double)InputDelayFrames / SampleRate,
        defaultSampleRate = SampleRate,
    };

    /// <summary>The device clock, in frames since it started.</summary>
    public static long NowFrame => (long)(Clock.Elapsed.TotalSeconds * SampleRate);

    /// <summary>Adds interleaved output frames onto the bus starting at device frame <paramref name="frame"/>.</summary>
    public static void Write(long frame, float[] samples, int channels, int frames, bool clip)
    {
        lock (BusLock)
        {
            for (var i = 0; i < frames; i++)
            {
                var slot = (int)((frame + i) % BusFrames);
                if (BusFrameAt[slot] != frame + i)
                {
                    BusFrameAt[slot] = frame + i;
                    Array.Clear(Bus, slot * Channels, Channels);
                }

                for (var c = 0; c < channels; c++)
                {
                    var value = samples[i * channels + c];
                    Bus[slot * Channels + c] += clip ? Math.Clamp(value, -1f, 1f) : value;
                }
            }
        }
    }

    /// <summary>Reads interleaved frames from the bus starting at device frame <paramref name="frame"/>; frames nobody wrote are silence.</summary>
    public static void Read(long frame, float[] samples, int channels, int frames)
    {
        lock (BusLock)
        {
            for (var i = 0; i < frames; i++)
            {
                var slot = (int)((frame + i) % BusFrames);
                var written = BusFrameAt[slot] == frame + i;
                for (var c = 0; c < channels; c++)
                {
                    samples[i * channels + c] = written ? Bus[slot * Channels + c] : 0f;
                }
            }
        }
    }

    private static long[] CreateFrameIndex()
    {
        var index = new long[BusFrames];
        Array.Fill(index, -1L);
        return index;
    }
}
