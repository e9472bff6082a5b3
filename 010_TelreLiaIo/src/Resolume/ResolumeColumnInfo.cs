namespace TelreLia.Io.Resolume;

/// <summary>One column of the composition; Index is 1-based, the number column triggers use.</summary>
public record ResolumeColumnInfo
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    public ClipConnectedState Connected { get; init; }
}
