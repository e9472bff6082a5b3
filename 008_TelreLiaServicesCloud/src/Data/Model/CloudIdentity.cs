using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Links one federated sign-in (issuer and subject, unique together) to a cloud account.
/// </summary>
[CloudCollection("CloudIdentities")]
public class CloudIdentity : ICloudEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AccountId { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Subject { get; set; } = "";
}
