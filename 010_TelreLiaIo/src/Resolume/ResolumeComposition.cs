/*
 * Immutable composition snapshot whose name and deck, layer and column lists default to empty
 * instead of null.
 */
namespace TelreLia.Io.Resolume;

public record ResolumeComposition
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<ResolumeDeckInfo> Decks { get; init; } = Array.Empty<ResolumeDeckInfo>();
    public IReadOnlyList<ResolumeLayerInfo> Layers { get; init; } = Array.Empty<ResolumeLayerInfo>();
    public IReadOnlyList<ResolumeColumnInfo> Columns { get; init; } = Array.Empty<ResolumeColumnInfo>();
}
