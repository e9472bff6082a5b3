using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// A cloud account: an id and a verified, lower-cased email, which is unique.
/// </summary>
[CloudCollection("CloudAccounts")]
public class CloudAccount : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
