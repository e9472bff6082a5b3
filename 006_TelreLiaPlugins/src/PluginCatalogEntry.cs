namespace TelreLia.Plugins;

/// <summary>One installed plugin as the catalog lists it: its newest version, its providers and the ids of its instances.</summary>
public sealed record PluginCatalogEntry(
    string PluginId,
    string Name,
    string Version,
    bool Signed,
    string? SignedByKeyId,
    IReadOnlyList<string> ProviderTypes,
    IReadOnlyList<string> InstanceIds);
