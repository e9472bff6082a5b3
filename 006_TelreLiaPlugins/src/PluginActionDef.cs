namespace TelreLia.Plugins;

/// <summary>An action a plugin instance can run, declared in the manifest or registered by the script.</summary>
public sealed class PluginActionDef
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Description { get; set; }
    public List<PluginConfigField> Args { get; set; } = [];
}
