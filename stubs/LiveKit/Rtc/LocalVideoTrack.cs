// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A video track fed by a <see cref="VideoSource"/>.</summary>
public sealed class LocalVideoTrack : Track
{
    internal LocalVideoTrack(string name, VideoSource source) : base(name, TrackKind.KindVideo)
    {
        Source = source;
    }

    /// <summary>The source whose frames the track sends.</summary>
    internal VideoSource Source { get; }
}
