// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>A block of interleaved 16-bit PCM audio.</summary>
public sealed class AudioFrame
{
    /// <summary>Wraps PCM16 little-endian interleaved samples; <paramref name="metadata"/> is not carried by the stand-in.</summary>
    public AudioFrame(byte[] data, int sampleRate, int numChannels, int samplesPerChannel, object? metadata = null)
    {
        DataBytes = data;
        SampleRate = sampleRate;
        NumChannels = numChannels;
        SamplesPerChannel = samplesPerChannel;
    }

    /// <summary>The samples, PCM16 little-endian interleaved.</summary>
    public byte[] DataBytes { get; }

    /// <summary>Samples per second per channel.</summary>
    public int SampleRate { get; }

    /// <summary>Interleaved channels.</summary>
    public int NumChannels { get; }

    /// <summary>Samples per channel in the frame.</summary>
    public int SamplesPerChannel { get; }
}
