namespace TelreLia.Plugins;

/// <summary>A default trigger of an interactive plugin, fired by one of the manifest's events.</summary>
public sealed class InteractiveTriggerDef
{
    public string Event { get; set; } = "";
}
