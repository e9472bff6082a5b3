// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Enables or disables a remote publication.</summary>
public sealed class EnableRemoteTrackPublicationRequest
{
    /// <summary>Handle id of the publication.</summary>
    public ulong TrackPublicationHandle { get; set; }

    /// <summary>Whether media of the publication should flow.</summary>
    public bool Enabled { get; set; }
}
