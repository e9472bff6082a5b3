using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Singleton provider settings for the standalone cloud database.
/// </summary>
[CloudCollection("CloudProviderConfig")]
public class CloudProviderConfig : ICloudEntity
{
    /// <summary>Use <c>default</c> for the single standalone cloud record.</summary>
    public string Id { get; set; } = "";

    /// <summary>Selected provider key, e.g. <c>mongodb</c> or <c>postgres</c>.</summary>
    public string Provider { get; set; } = "";

    /// <summary>Provider-specific settings. MongoDB uses connectionString + databaseName.</summary>
    public Dictionary<string, string> Settings { get; set; } = new();

    /// <summary>
    /// Not refreshed by anything shown here, so writers have to set it themselves when they save.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
