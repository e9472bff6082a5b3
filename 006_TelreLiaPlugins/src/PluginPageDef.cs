namespace TelreLia.Plugins;

/// <summary>A background page a plugin renders for the Home view.</summary>
public sealed class PluginPageDef
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Description { get; set; }
}
