/*
 * Describes one tool: its name, description, parameter schema, kind and optional source ids.
 */
namespace TelreLia.Core.Ai;

public sealed record ToolDefinition(
    string Name,
    string Description,
    string ParametersJsonSchema,
    ToolKind Kind,
    string? UnderlyingId,
    string? Module);
