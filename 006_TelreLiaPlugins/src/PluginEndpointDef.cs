namespace TelreLia.Plugins;

/// <summary>One endpoint a plugin provides: its kind and direction (enum names) and its own config fields.</summary>
public sealed class PluginEndpointDef
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Direction { get; set; } = "";
    public List<PluginConfigField> ConfigSchema { get; set; } = [];
}
