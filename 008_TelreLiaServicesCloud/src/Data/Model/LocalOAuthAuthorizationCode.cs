using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// A single-use OAuth authorization code from the local backend, kept as a hash until taken or
/// expired.
/// </summary>
[CloudCollection("LocalOAuthAuthorizationCodes")]
public class LocalOAuthAuthorizationCode : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CodeHash { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}
