using TelreLia.Core.Commands;

namespace TelreLia.Io.Ai;

/// <summary>
/// A single tool advertised by an external MCP server.
/// </summary>
/// <param name="Name">Tool identifier the external server exposes.</param>
/// <param name="Description">Human-readable description the external server supplied.</param>
/// <param name="InputSchemaJson">Raw JSON Schema the external server advertised for this tool's arguments.</param>
/// <param name="Args">Argument definitions for this tool.</param>
public sealed record McpDiscoveredTool(
    string Name,
    string? Description,
    string InputSchemaJson,
    IReadOnlyList<CommandArgDef> Args);
