using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Mobile session for an Intercom invite occupant. The token lets the app
/// exchange for a LiveKit token that can talk with server-side Intercoms but
/// cannot see or control other occupants.
/// </summary>
[CloudCollection("IntercomInviteOccupantSessions")]
public class IntercomInviteOccupantSession : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Only a hash of the bearer token is kept, and lookups have to hash the presented token first.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public string InviteId { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    public string OccupantId { get; set; } = "";
    public string GuestIdentity { get; set; } = "";
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// This field is not nullable and has no default, so a session is expired at creation unless
    /// the issuer sets it.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// The channel and deck lists start empty, so a session grants no channels or decks unless they
    /// are copied in.
    /// </summary>
    public string[] AllowedChannelIds { get; set; } = Array.Empty<string>();
    public string[] AllowedDeckIds { get; set; } = Array.Empty<string>();
}
