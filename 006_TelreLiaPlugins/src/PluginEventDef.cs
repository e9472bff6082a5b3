namespace TelreLia.Plugins;

/// <summary>A named event the plugin emits.</summary>
public sealed class PluginEventDef
{
    public string Id { get; set; } = "";
}
