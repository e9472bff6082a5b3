// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>A media track, local or remote.</summary>
public abstract class Track
{
    private protected Track(string name, TrackKind kind)
    {
        Name = name;
        Kind = kind;
        Handle = FfiHandle.For(this);
    }

    /// <summary>The track's name.</summary>
    public string Name { get; }

    /// <summary>Server-assigned id; null until a local track is published.</summary>
    public string? Sid { get; internal set; }

    /// <summary>Audio or video.</summary>
    public TrackKind Kind { get; }

    /// <summary>Names the track in native-layer requests.</summary>
    internal FfiHandle Handle { get; }

    /// <summary>Whether received media is handed on (a remote track) or sent (a local track).</summary>
    internal bool Enabled { get; set; } = true;

    /// <summary>The room a local track is published in; null when unpublished.</summary>
    internal Room? PublishedIn { get; set; }
}
