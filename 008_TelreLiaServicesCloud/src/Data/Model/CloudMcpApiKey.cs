using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// An account's API key for the cloud MCP endpoint. Only the hash is stored; a null ExpiresAt
/// means the key never expires.
/// </summary>
[CloudCollection("CloudMcpApiKeys")]
public class CloudMcpApiKey : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string KeyHash { get; set; } = "";
    public string AccountId { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
