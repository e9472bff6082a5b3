using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

/// <summary>
/// A guest invitation to an intercom channel, stored in LiteDB.
/// </summary>
public class IntercomGuestInvite : IHasId
{
    /// <summary>
    /// 12 hex chars taken from a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string ChannelId { get; set; } = "";
    /// <summary>How the guest proves who they are (<see cref="IntercomInviteAuthModes"/>).</summary>
    public string AuthMode { get; set; } = IntercomInviteAuthModes.Anonymous;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
