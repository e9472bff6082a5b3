using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Short-lived bootstrap code shown as both text and QR in TelreLia IP.
/// A mobile client redeems this once, receives a <see cref="MobileSession"/>
/// bearer token, and then never needs the original code again.
/// </summary>
[CloudCollection("MobileConnectionCodes")]
public class MobileConnectionCode : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The plain code is never stored. CodePrefix keeps a short readable fragment for display.
    /// </summary>
    public string CodeHash { get; set; } = "";
    public string CodePrefix { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    /// <summary>
    /// By default a code grants all four scopes.
    /// </summary>
    public string[] Scopes { get; set; } = new[] { "decks", "intercom", "mobile-settings", "webrtc" };
    public string? DisplayName { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// A code can be redeemed once. This flag and RedeemedAt record that use.
    /// </summary>
    public bool Redeemed { get; set; }
    public DateTimeOffset? RedeemedAt { get; set; }
}
