// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>A track as announced in a room.</summary>
public class TrackPublication
{
    private protected TrackPublication(string sid, string name, TrackKind kind)
    {
        Sid = sid;
        Name = name;
        Kind = kind;
        Handle = FfiHandle.For(this);
    }

    /// <summary>Server-assigned track id.</summary>
    public string Sid { get; }

    /// <summary>The track's name.</summary>
    public string Name { get; }

    /// <summary>Audio or video.</summary>
    public TrackKind Kind { get; }

    /// <summary>The track, once subscribed; null otherwise.</summary>
    public Track? Track { get; internal set; }

    /// <summary>Names the publication in native-layer requests.</summary>
    internal FfiHandle Handle { get; }
}
