namespace TelreLia.Plugins;

/// <summary>
/// The <c>interactive</c> section of a manifest: the display and admin web surfaces, the setup
/// form, the named state keys and the default triggers.
/// </summary>
public sealed class PluginInteractiveDef
{
    public List<InteractiveSurfaceDef> Displays { get; set; } = [];
    public List<InteractiveSurfaceDef> Admins { get; set; } = [];
    public List<InteractiveSetupField> SetupSchema { get; set; } = [];
    public List<InteractiveStateDef> State { get; set; } = [];
    public List<InteractiveTriggerDef> DefaultTriggers { get; set; } = [];
}
