// Stand-in for the livekit-server program (the binary can't be had): one participant of a room.
using System.Text.Json.Nodes;

namespace LiveKitServer;

/// <summary>
/// A participant: its grant, its published tracks, the connection that carries it and the rooms it
/// was forwarded to. Mutated only under <see cref="RoomRegistry.Sync"/>.
/// </summary>
internal sealed class Participant
{
    public required string Identity { get; init; }
    public required string Sid { get; init; }
    public string? Name { get; set; }
    public Dictionary<string, string> Attributes { get; init; } = new(StringComparer.Ordinal);
    public bool CanPublish { get; set; }
    public bool CanSubscribe { get; set; }
    public bool CanPublishData { get; set; }
    public bool Hidden { get; init; }
    /// <summary>Sources this participant may publish; null when unrestricted.</summary>
    public IReadOnlyList<string>? CanPublishSources { get; init; }
    public required Room Room { get; init; }
    public required SignalConnection Connection { get; init; }
    public DateTimeOffset JoinedAt { get; } = DateTimeOffset.UtcNow;
    public List<PublishedTrack> Tracks { get; } = new();
    /// <summary>Rooms this participant also appears in through ForwardParticipant.</summary>
    public List<Room> ForwardedTo { get; } = new();

    /// <summary>The home room and every room the participant was forwarded to.</summary>
    public IEnumerable<Room> AllRooms => ForwardedTo.Prepend(Room);

    public PublishedTrack? FindTrack(string sid) => Tracks.FirstOrDefault(t => t.Sid == sid);

    /// <summary>ParticipantInfo of the client wire.</summary>
    public JsonObject ToWire() => new()
    {
        ["sid"] = Sid,
        ["identity"] = Identity,
        ["name"] = Name ?? "",
        ["attributes"] = AttributesJson(),
        ["tracks"] = new JsonArray(Tracks.Select(t => (JsonNode)t.ToWire()).ToArray()),
    };

    /// <summary>ParticipantInfo of the room service (protojson field names, enums by name).</summary>
    public JsonObject ToTwirp() => new()
    {
        ["sid"] = Sid,
        ["identity"] = Identity,
        ["state"] = "ACTIVE",
        ["name"] = Name ?? "",
        ["joined_at"] = JoinedAt.ToUnixTimeSeconds(),
        ["attributes"] = AttributesJson(),
        ["is_publisher"] = Tracks.Count > 0,
        ["permission"] = new JsonObject
        {
            ["can_subscribe"] = CanSubscribe,
            ["can_publish"] = CanPublish,
            ["can_publish_data"] = CanPublishData,
            ["hidden"] = Hidden,
        },
        ["tracks"] = new JsonArray(Tracks.Select(t => (JsonNode)t.ToTwirp()).ToArray()),
    };

    private JsonObject AttributesJson()
    {
        var attributes = new JsonObject();
        foreach (var (key, value) in Attributes)
            attributes[key] = value;
        return attributes;
    }
}
