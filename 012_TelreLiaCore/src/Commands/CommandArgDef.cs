/*
 * Describes one argument a command accepts for input forms: key, label, input type (default text),
 * whether it is required, default value, hints, and an optional fixed list of value and label
 * options.
 */
namespace TelreLia.Core.Commands;

public class CommandArgDef
{
    public required string Key { get; init; }
    public string? Label { get; init; }
    public string Type { get; init; } = "text";
    public bool Required { get; init; }
    public string? Default { get; init; }
    public string? Placeholder { get; init; }
    public string? Tooltip { get; init; }
    public List<CommandArgOption>? Options { get; init; }
    public string? OptionsSource { get; init; }
    public string? DependsOn { get; init; }
}

public class CommandArgOption
{
    public required string Value { get; init; }
    public string? Label { get; init; }
}
