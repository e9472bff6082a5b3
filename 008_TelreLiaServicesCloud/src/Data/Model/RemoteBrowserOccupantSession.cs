using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Mobile session for a Remote Browser Window invite. The bearer token lets
/// the iOS guest app exchange for a restricted LiveKit token that cannot talk
/// with other Intercom occupants.
/// </summary>
[CloudCollection("RemoteBrowserOccupantSessions")]
public class RemoteBrowserOccupantSession : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Only the hash of the bearer token is stored.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public string InviteId { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    public string SlotId { get; set; } = "";
    public string OccupantId { get; set; } = "";
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// This field is not nullable and has no default, so it must be set when the session is issued.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// The deck and source lists start empty, so a session grants nothing unless they are filled
    /// in.
    /// </summary>
    public string[] AllowedDeckIds { get; set; } = Array.Empty<string>();
    public string[] AllowedSourceIds { get; set; } = Array.Empty<string>();
}
