// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Media kind of a track.</summary>
public enum TrackKind
{
    KindUnknown = 0,
    KindAudio = 1,
    KindVideo = 2,
}
