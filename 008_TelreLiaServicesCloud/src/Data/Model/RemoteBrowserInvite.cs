using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Standalone-only invite for an Application Layer Remote Browser Window.
/// Each invite carries its own embed size/permissions and token hash. The
/// shape deliberately mirrors Intercom invites: the server-key record decides
/// who owns the data, while this record decides how a consumer may attach.
/// </summary>
[CloudCollection("RemoteBrowserInvites")]
public class RemoteBrowserInvite : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TokenHash { get; set; } = "";
    public string TokenPrefix { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    /// <summary>
    /// SlotId and SlotName name the window this invite attaches to.
    /// </summary>
    public string SlotId { get; set; } = "";
    public string SlotName { get; set; } = "";
    public bool IsDefault { get; set; }
    public string[] AllowedEmails { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Audio and video default to allowed, while screen share defaults to off.
    /// </summary>
    public bool AllowAudio { get; set; } = true;
    public bool AllowVideo { get; set; } = true;
    public bool RequireAuth { get; set; }
    /// <summary>
    /// A null MaxUses means the number of uses is not capped. UseCount counts redemptions against
    /// it.
    /// </summary>
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A null ExpiresAt means the invite never expires.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool AllowScreenShare { get; set; }
    public bool ViewOnly { get; set; }
    public bool Revoked { get; set; }
}
