using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Long-lived mobile/device bearer token issued when a TelreLia IP
/// Link code is redeemed. Only the hash is stored.
/// </summary>
[CloudCollection("MobileSessions")]
public class MobileSession : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TokenHash { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    /// <summary>
    /// The session starts with the same four default scopes as a connection code.
    /// </summary>
    public string[] Scopes { get; set; } = new[] { "decks", "intercom", "mobile-settings", "webrtc" };
    public string? DisplayName { get; set; }
    public string? DeviceInfo { get; set; }
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A null value means the session does not expire on its own. Only Revoked can end it.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool Revoked { get; set; }
}
