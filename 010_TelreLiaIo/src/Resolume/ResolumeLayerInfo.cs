namespace TelreLia.Io.Resolume;

/// <summary>One layer of the composition with its clip slots; Index and clip positions are 1-based.</summary>
public record ResolumeLayerInfo
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<ResolumeClipState> Clips { get; init; } = Array.Empty<ResolumeClipState>();
}
