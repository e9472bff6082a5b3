namespace TelreLia.Plugins;

/// <summary>
/// Ein Knoten im Skript-Baum eines Plugins (z. B. ein Namensraum) mit seinen untergeordneten Knoten.
/// </summary>
public sealed class PluginScriptMember
{
    public string Id { get; set; } = "";
    /// <summary>Art des Knotens, standardmäßig "namespace".</summary>
    public string Kind { get; set; } = "namespace";
    public string Label { get; set; } = "";
    public string? Detail { get; set; }
    public string? Documentation { get; set; }
    public List<string> Aliases { get; set; } = [];
    /// <summary>
    /// Keys are compared without regard to case, so "Mode" and "mode" name the same bound argument.
    /// </summary>
    public Dictionary<string, object> BoundArgs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? ActionId { get; set; }
    public object? Value { get; set; }
    /// <summary>
    /// Children form the tree; an empty list marks a leaf.
    /// </summary>
    public List<PluginScriptMember> Children { get; set; } = [];
}
