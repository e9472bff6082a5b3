// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>One frame read from a <see cref="VideoStream"/>.</summary>
public sealed class VideoFrameEvent(VideoFrame frame, long timestampUs)
{
    /// <summary>The frame.</summary>
    public VideoFrame Frame { get; } = frame;

    /// <summary>The publisher's capture timestamp in microseconds.</summary>
    public long TimestampUs { get; } = timestampUs;
}
