// Stand-in for the livekit-server program (the binary can't be had): one room.
using System.Text.Json.Nodes;

namespace LiveKitServer;

/// <summary>A room: the participants joined to it and those forwarded into it from other rooms.</summary>
internal sealed class Room
{
    public required string Name { get; init; }
    public string Sid { get; } = "RM_" + Guid.NewGuid().ToString("N")[..12];
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public List<Participant> Joined { get; } = new();
    public List<Participant> Forwarded { get; } = new();

    /// <summary>Everyone present: joined participants first, then forwarded ones.</summary>
    public IEnumerable<Participant> Present => Joined.Concat(Forwarded);

    public Participant? Find(string identity) => Present.FirstOrDefault(p => p.Identity == identity);

    /// <summary>Queues a control message to every joined participant except <paramref name="except"/>.</summary>
    public void Broadcast(JsonObject message, Participant? except = null)
    {
        foreach (var p in Joined)
            if (!ReferenceEquals(p, except))
                p.Connection.SendJson(message.DeepClone().AsObject());
    }

    /// <summary>Room of the room service (protojson field names).</summary>
    public JsonObject ToTwirp() => new()
    {
        ["sid"] = Sid,
        ["name"] = Name,
        ["creation_time"] = CreatedAt.ToUnixTimeSeconds(),
        ["num_participants"] = Present.Count(),
        ["num_publishers"] = Present.Count(p => p.Tracks.Count > 0),
        ["active_recording"] = false,
    };
}
