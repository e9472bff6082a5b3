// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Enables or disables a remote track.</summary>
public sealed class EnableRemoteTrackRequest
{
    /// <summary>Handle id of the track.</summary>
    public ulong TrackHandle { get; set; }

    /// <summary>Whether the track should play.</summary>
    public bool Enabled { get; set; }
}
