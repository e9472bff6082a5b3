using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// A local-fallback user, found by lower-cased email; a disabled user keeps its address.
/// </summary>
[CloudCollection("CloudLocalUsers")]
public class CloudLocalUser : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Email { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
