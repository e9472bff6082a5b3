/*
 * Enumerates four tool kinds, with Command first, so Command is the default value.
 */
namespace TelreLia.Core.Ai;

public enum ToolKind
{
    Command,
    Script,
    Builder,
    Code
}
