/*
 * Pairs a selectable value with its display label.
 */
namespace TelreLia.Scripting.Runtime;

public readonly record struct PluginSelectOption(string Value, string Label)
{
    /// <summary>
    /// Label defaults to the value itself.
    /// </summary>
    public PluginSelectOption(string value) : this(value, value) { }
}
