using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

/// <summary>
/// An intercom channel (one LiveKit room per channel), stored in LiteDB.
/// </summary>
public class IntercomChannel : IHasId
{
    /// <summary>
    /// 12 hex chars taken from a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "";
    /// <summary><c>voice</c>, <c>music</c> or <c>broadcast</c> (see <see cref="IntercomQuality"/>).</summary>
    public string Quality { get; set; } = "voice";
    public string? Color { get; set; }
    public string? Description { get; set; }
    /// <summary>When true, stations may publish video in this channel.</summary>
    public bool AllowVideo { get; set; }
    public int SortOrder { get; set; }
    public IntercomChannelSecurity Security { get; set; } = new();
    public List<VoiceLlmBinding> VoiceLlmBindings { get; set; } = new();
    public List<IntercomChannelSourceMember> SourceMembers { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
