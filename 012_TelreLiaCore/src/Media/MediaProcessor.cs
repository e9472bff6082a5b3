using System.Text.Json;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Media;

/// <summary>
/// Config for publishing landmark / detection data from a LiveKit track.
/// </summary>
public sealed class MediaProcessor : IHasId
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Optional script binding (matches WebRTC servers).</summary>
    public string? ScriptSlug { get; set; }

    /// <summary>Lua script id fired on data change (WebRTC SCRIPT.ATTACH_ARTIST analogue).</summary>
    public string? OnChangeScriptId { get; set; }

    public bool Enabled { get; set; } = true;

    /// <summary>Source track id or enumeration: camera | microphone | default_video.</summary>
    public string SourceTrackId { get; set; } = "";

    /// <summary>track | room | participant | camera | microphone</summary>
    public string SourceKind { get; set; } = "track";

    /// <summary>Optional room when SourceKind is room-wide.</summary>
    public string RoomName { get; set; } = "";

    /// <summary>Optional participant identity for camera/microphone/participant sources.</summary>
    public string Identity { get; set; } = "";

    /// <summary>Optional explicit LiveKit track sid when not using synthetic data.</summary>
    public string TrackSid { get; set; } = "";

    /// <summary>WebRTC ingest server slug when SourceTrackId is rt:&lt;slug&gt;:&lt;ssrc&gt;.</summary>
    public string WebRtcServerId { get; set; } = "";

    /// <summary>
    /// MediaPipe Tasks–style processor: face-blendshapes, face-mesh, pose, hands, gesture, people,
    /// holistic, object-detection.
    /// </summary>
    public string ProcessorType { get; set; } = "people";

    /// <summary>
    /// Option keys match regardless of case, so "MaxResults" and "maxResults" are the same entry.
    /// </summary>
    public Dictionary<string, JsonElement> Options { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Max publish rate (Hz). Lua SET_RATE/1000 can tighten at runtime (capped by this).</summary>
    public double MaxRateHz { get; set; } = 10;

    /// <summary>auto = synthetic when bound to SOURCE.GENERATOR; live = real media; synthetic = always fake data.</summary>
    public string RunMode { get; set; } = "live";

    /// <summary>
    /// Defaults are set on construction; a loader that assigns these overwrites them.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
