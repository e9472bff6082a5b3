using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// A one-time login challenge, kept as a token hash; usable once, until ExpiresAt.
/// </summary>
[CloudCollection("LocalAuthChallenges")]
public class LocalAuthChallenge : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TokenHash { get; set; } = "";
    public bool Consumed { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
