// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>Options of a room connection.</summary>
public sealed class RoomOptions
{
    /// <summary>Subscribe to every track of the room without asking (sent to the server at connect).</summary>
    public bool AutoSubscribe { get; set; } = true;

    /// <summary>Pause unwatched simulcast layers; the stand-in wire has no layers, so this changes nothing.</summary>
    public bool Dynacast { get; set; }

    /// <summary>Adapt received video to the shown size; the stand-in wire has no layers, so this changes nothing.</summary>
    public bool AdaptiveStream { get; set; }
}
