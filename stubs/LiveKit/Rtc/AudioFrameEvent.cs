// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>One frame read from an <see cref="AudioStream"/>.</summary>
public sealed class AudioFrameEvent(AudioFrame frame)
{
    /// <summary>The frame, in the stream's rate and channel count.</summary>
    public AudioFrame Frame { get; } = frame;
}
