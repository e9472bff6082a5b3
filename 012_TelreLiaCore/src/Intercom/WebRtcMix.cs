using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Persisted data object for a hardware-free WebRTC compositor.
/// This file is pure data.
/// </summary>
public sealed class WebRtcMix : IHasId
{
    /// <summary>
    /// Ids from WebRtcMixIds carry a kind prefix; IsProtected relies on those prefixes.
    /// </summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// Source kind: contribute-display | remote-ingest | intercom | generator |
    /// fill.white | fill.black | custom
    /// </summary>
    public string Origin { get; set; } = "custom";

    /// <summary>
    /// True when the hardware-derived inputs (and, for contribute mixes, outputs)
    /// are the system's to reconcile. False for authored destinations.
    /// </summary>
    public bool Dynamic { get; set; }

    /// <summary>For contribute-display mixes: desktop session + target display index.</summary>
    public string? SourceId { get; set; }

    /// <summary>
    /// LiveKit room to publish this mix's composited video+audio into.
    /// Null/empty = no default.
    /// </summary>
    public string? RoomName { get; set; }

    /// <summary>
    /// Sidecar WebRtcMix id that owns this track, when the track belongs to a
    /// derived mix (contribute/ingest/intercom/generator). Authored mixes leave
    /// this null.
    /// </summary>
    public string? WebRtcServerId { get; set; }

    /// <summary>
    /// Stable identity this track publishes under, so its owner can address it
    /// without rebuilding the mix. Null when nothing needs to address the track
    /// individually.
    /// </summary>
    public string? Identity { get; set; }

    /// <summary>
    /// True = this mix keeps its own compositor and publishes its composited
    /// audio/video, each output port independently described by its own
    /// <see cref="WebRtcMixPort.RoomName"/>.
    /// </summary>
    public bool Live { get; set; }

    /// <summary>
    /// Rooms spanned by remote audio for this mix: the mix's own room first,
    /// then every input port's room, trimmed and without duplicates.
    /// Empty when the mix has no room of origin at all.
    /// </summary>
    public IReadOnlyList<string> AudioRooms()
    {
        // Insertion order is kept so the mix's own room stays first; ordinal comparison treats
        // rooms differing in case as distinct.
        var rooms = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void take(string? room)
        {
            if (string.IsNullOrWhiteSpace(room))
            {
                return;
            }

            var name = room.Trim();
            if (seen.Add(name))
            {
                rooms.Add(name);
            }
        }

        take(RoomName);
        foreach (var input in Inputs)
        {
            take(input.RoomName);
        }

        return rooms;
    }

    /// <summary>
    /// Initialized to an empty list; AudioRooms enumerates it directly.
    /// </summary>
    public List<WebRtcMixPort> Inputs { get; set; } = [];

    public List<WebRtcMixPort> Outputs { get; set; } = [];

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>One NDI or LiveKit port row on a mix.</summary>
public sealed class WebRtcMixPort
{
    public string Id { get; set; } = "";

    /// <summary>track | fill | control</summary>
    public string Kind { get; set; } = "track";

    /// <summary>mixed | video | audio</summary>
    public string Media { get; set; } = "mixed";

    public string Label { get; set; } = "";

    public string? TrackId { get; set; }

    public string? RoomName { get; set; }

    /// <summary>
    /// Link identity this input subscribes to. Preferred over <see cref="TrackId"/>.
    /// </summary>
    public string? EndpointId { get; set; }

    public string? NdiName { get; set; }

    public int? StartChannel { get; set; }

    public int? ChannelCount { get; set; }

    /// <summary>
    /// These defaults are strings; nothing here checks them against a fixed set.
    /// </summary>
    public string LostSource { get; set; } = "holdLastFrame";

    public string FrameFit { get; set; } = "fill";

    public string FrameAnchor { get; set; } = "middle-center";

    /// <summary>
    /// When true, the port is treated as keyed (alpha path).
    /// </summary>
    public bool Keyed { get; set; }
}
