using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Short-lived OAuth token minted from a local username/password grant.
/// This is intentionally distinct from the local admin JWT because the
/// standalone server-key controller uses its own OAuth bearer middleware.
/// </summary>
[CloudCollection("LocalOAuthAccessTokens")]
public class LocalOAuthAccessToken : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Only the hash of the token is stored. AccountId and LocalUserId tie the token back to the
    /// user who logged in.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string LocalUserId { get; set; } = "";
    public string AuthMethod { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Not set by default, so whoever mints the token must assign the expiry.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
}
