using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// An on-prem server's install key. Only the key's hash is stored; the "Last" fields record what the
/// server reported when its tunnel last connected.
/// </summary>
[CloudCollection("ServerKeys")]
public class ServerKey : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string KeyHash { get; set; } = "";
    /// <summary>
    /// A disabled key is treated as unknown by lookups but still listed for its owner.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string OwnerAccountId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool HasLinkedInstance { get; set; }
    public string? LastShowName { get; set; }
    public string? LastShowId { get; set; }
    public string? LastHostname { get; set; }
    public string? LastVersion { get; set; }
    public string? LastSeenIp { get; set; }
    public string? LastNodeId { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
}
