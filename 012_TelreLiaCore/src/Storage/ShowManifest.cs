namespace TelreLia.Core.Storage;

/// <summary>The content of the shows manifest.</summary>
public sealed class ShowManifest
{
    public string ActiveShowId { get; set; } = "";
    public List<ShowManifestEntry> Shows { get; set; } = new();
}
