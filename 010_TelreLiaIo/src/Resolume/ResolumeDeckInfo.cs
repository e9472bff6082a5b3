namespace TelreLia.Io.Resolume;

/// <summary>One deck of the composition; Index is 1-based.</summary>
public record ResolumeDeckInfo
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Selected { get; init; }
}
