namespace TelreLia.Plugins;

/// <summary>A live variable the plugin publishes.</summary>
public sealed class PluginVariableDef
{
    public string Id { get; set; } = "";
}
