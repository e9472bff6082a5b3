namespace TelreLia.Plugins;

/// <summary>A manifest getter: reads the named variable.</summary>
public sealed class PluginGetterDef
{
    public string Id { get; set; } = "";
    public string VariableId { get; set; } = "";
}
