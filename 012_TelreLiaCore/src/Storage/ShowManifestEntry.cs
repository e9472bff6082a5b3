namespace TelreLia.Core.Storage;

/// <summary>One show in the manifest.</summary>
public sealed class ShowManifestEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
