// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>Options of a published data packet.</summary>
public sealed class DataPublishOptions
{
    /// <summary>Deliver in order and without loss (carried as a flag on the wire).</summary>
    public bool Reliable { get; set; } = true;

    /// <summary>Topic receivers can filter on; null for none.</summary>
    public string? Topic { get; set; }
}
