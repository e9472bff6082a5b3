using System.Text.Json;

namespace TelreLia.Plugins;

/// <summary>A field of an interactive plugin's setup form.</summary>
public sealed class InteractiveSetupField
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>text, number, toggle, select, list, audioOutputs or networkStorage.</summary>
    public string Type { get; set; } = "text";
    public JsonElement? Default { get; set; }
    public string? Tooltip { get; set; }
    /// <summary>Lower bound of a number field.</summary>
    public double? Min { get; set; }
    /// <summary>Upper bound of a number field.</summary>
    public double? Max { get; set; }
    /// <summary>Choices of a select field.</summary>
    public List<string>? Options { get; set; }
    /// <summary>The columns of each row of a list field.</summary>
    public List<InteractiveSetupField>? ItemFields { get; set; }
}
