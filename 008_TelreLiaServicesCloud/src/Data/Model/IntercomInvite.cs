using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Standalone-only Intercom Link invite. The link is public to Intercoms,
/// but grants no cloud account, OAuth role, or server-key permissions.
/// </summary>
[CloudCollection("IntercomInvites")]
public class IntercomInvite : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TokenHash { get; set; } = "";
    public string TokenPrefix { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    /// <summary>
    /// The valid modes are listed in the trailing comment. Anonymous is the default, so a new
    /// invite needs no credential unless a mode is set.
    /// </summary>
    public string AuthMode { get; set; } = "anonymous"; // anonymous | password | oauth_email | both
    public bool RequireAuth { get; set; }
    public string? PasswordHash { get; set; }
    public string[] AllowedEmails { get; set; } = Array.Empty<string>();
    public string[] AllowedChannelIds { get; set; } = Array.Empty<string>();
    public string[] DefaultActionDecks { get; set; } = Array.Empty<string>();
    public string[] OptionalActionDecks { get; set; } = Array.Empty<string>();
    public bool AllowVideo { get; set; }
    public bool AllowTalk { get; set; } = true;
    /// <summary>
    /// A null MaxUses means the number of uses is not capped. UseCount counts redemptions against
    /// it.
    /// </summary>
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A null ExpiresAt means the invite never expires. Revoked is a separate switch that can end
    /// it sooner.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool Revoked { get; set; }
}
