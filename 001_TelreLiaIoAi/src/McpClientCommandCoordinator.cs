using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Ai;

/// <summary>
/// Turns the tools of every registered <see cref="McpClientEndpoint"/> into commands
/// (<c>mcp.{endpointId}.{tool}</c>) whose handler calls the tool on its server (tools/call).
/// The commands follow each endpoint's tool list; <see cref="CommandsChanged"/> carries the id
/// of the endpoint whose commands changed.
/// </summary>
public sealed class McpClientCommandCoordinator : EndpointCommandCoordinator<McpClientEndpoint>
{
    public McpClientCommandCoordinator(IEndpointRegistry endpoints, ICommandRegistry commands,
        ILogger<McpClientCommandCoordinator> logger)
        : base(endpoints, commands, logger)
    {
    }

    /// <summary>Raised with the provider endpoint's id after its commands were registered or removed.</summary>
    public event EventHandler<string>? CommandsChanged;

    /// <summary>Command id of one MCP tool on one endpoint.</summary>
    public static string CommandId(string endpointId, string toolName) => $"mcp.{endpointId}.{toolName}";

    protected override void Subscribe(McpClientEndpoint endpoint, EventHandler handler) => endpoint.ToolsChanged += handler;

    protected override void Unsubscribe(McpClientEndpoint endpoint, EventHandler handler) => endpoint.ToolsChanged -= handler;

    protected override void OnCommandsChanged(string endpointId) => CommandsChanged?.Invoke(this, endpointId);

    protected override IEnumerable<Command> BuildCommands(McpClientEndpoint endpoint)
    {
        var tools = endpoint.Tools;
        Logger.LogInformation("MCP endpoint {Name}: {Count} tool command(s) registered", endpoint.Name, tools.Count);
        return tools.Select(tool => new Command
        {
            Id = CommandId(endpoint.Id, tool.Name),
            Summary = string.IsNullOrWhiteSpace(tool.Description)
                ? $"{tool.Name} ({endpoint.Name})"
                : tool.Description,
            Module = "mcp",
            Args = [.. tool.Args],
            Handler = (_, args, ct) => InvokeAsync(endpoint, tool, args, ct),
        });
    }

    private static async Task<CommandResult> InvokeAsync(McpClientEndpoint endpoint, McpDiscoveredTool tool,
        Dictionary<string, object> args, CancellationToken ct)
    {
        if (!endpoint.IsOpen) return CommandResult.Fail($"MCP client endpoint '{endpoint.Name}' is not running");
        try
        {
            var result = await endpoint.CallToolAsync(tool.Name, BuildArguments(tool, args).ToJsonString(), ct);
            return result.IsError
                ? CommandResult.Fail(string.IsNullOrWhiteSpace(result.Text) ? $"Tool '{tool.Name}' failed" : result.Text)
                : CommandResult.Ok(new { text = result.Text, result = result.Raw?.ToJsonString() });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Command arguments as the tool's JSON arguments. Object and array parameters are entered as
    /// raw JSON text (see <see cref="McpToolSchema"/>), so such text is parsed back into JSON.
    /// </summary>
    private static JsonObject BuildArguments(McpDiscoveredTool tool, Dictionary<string, object> args)
    {
        var properties = JsonNode.Parse(tool.InputSchemaJson)?["properties"] as JsonObject;
        var result = new JsonObject();
        foreach (var (key, value) in args)
        {
            var type = properties?[key]?["type"]?.GetValue<string>();
            var raw = value switch
            {
                JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
                string s => s,
                _ => null,
            };
            if (raw is not null && type is "object" or "array")
            {
                try
                {
                    result[key] = JsonNode.Parse(raw);
                    continue;
                }
                catch (JsonException) { }
            }
            result[key] = JsonSerializer.SerializeToNode(value);
        }
        return result;
    }
}
