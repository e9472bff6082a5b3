using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.Plugins;

/// <summary>A configuration or action-argument field of a plugin manifest.</summary>
public sealed class PluginConfigField
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>text, number, ip, toggle, select, password or checkbox-list.</summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public string? Tooltip { get; set; }
    /// <summary>The default as written in the manifest, any JSON value.</summary>
    public JsonElement? Default { get; set; }
    /// <summary>Static choices of a select field.</summary>
    public List<string>? Options { get; set; }
    /// <summary>Host-filled choices (network-interfaces, scripts).</summary>
    public string? OptionsSource { get; set; }

    /// <summary>
    /// The default as text: a string as-is, true/false for booleans, the JSON text of numbers and
    /// other values; null when no default is declared.
    /// </summary>
    [JsonIgnore]
    public string? DefaultAsString => Default switch
    {
        null => null,
        { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        { ValueKind: JsonValueKind.String } d => d.GetString(),
        { ValueKind: JsonValueKind.True } => "true",
        { ValueKind: JsonValueKind.False } => "false",
        { } d => d.GetRawText(),
    };
}
