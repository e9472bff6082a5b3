using System.Text.Json;

namespace TelreLia.Plugins;

/// <summary>A named interactive state value declared by the manifest, with its default.</summary>
public sealed class InteractiveStateDef
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public JsonElement? Default { get; set; }
}
