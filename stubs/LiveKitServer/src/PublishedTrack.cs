// Stand-in for the livekit-server program (the binary can't be had): one track a participant publishes.
using System.Text.Json.Nodes;

namespace LiveKitServer;

/// <summary>A published audio or video track, as announced on the wire and listed by the room service.</summary>
internal sealed class PublishedTrack
{
    public required string Sid { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Source { get; init; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public bool Simulcast { get; init; }

    /// <summary>TrackInfo of the client wire.</summary>
    public JsonObject ToWire() => new()
    {
        ["sid"] = Sid,
        ["name"] = Name,
        ["kind"] = Kind,
        ["source"] = Source,
        ["width"] = Width,
        ["height"] = Height,
        ["sample_rate"] = SampleRate,
        ["channels"] = Channels,
        ["simulcast"] = Simulcast,
    };

    /// <summary>TrackInfo of the room service (protojson field names, enums by name).</summary>
    public JsonObject ToTwirp() => new()
    {
        ["sid"] = Sid,
        ["type"] = Kind == "video" ? "VIDEO" : "AUDIO",
        ["name"] = Name,
        ["muted"] = false,
        ["width"] = Width,
        ["height"] = Height,
        ["simulcast"] = Simulcast,
        ["source"] = Source.ToUpperInvariant(),
        ["mime_type"] = Kind == "video" ? "video/x-raw-bgra" : "audio/L16",
    };
}
