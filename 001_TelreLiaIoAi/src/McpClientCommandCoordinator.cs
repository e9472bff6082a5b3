using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Ai;

/// <summary>
/// Turns the tools of every registered <see cref="McpClientEndpoint"/> into commands
/// (<c>mcp.{endpointId}.{tool}</c>) whose handler calls the tool on its server (tools/call).
/// The commands follow each endpoint's tool list; <see cref="CommandsChanged"/> carries the id
/// of the endpoint whose commands changed.
/// </summary>
public sealed class McpClientCommandCoordinator : IHostedService
{
    private readonly IEndpointRegistry _endpoints;
    private readonly ICommandRegistry _commands;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, Attached> _attached = new();

    public McpClientCommandCoordinator(IEndpointRegistry endpoints, ICommandRegistry commands,
        ILogger<McpClientCommandCoordinator> logger)
    {
        _endpoints = endpoints;
        _commands = commands;
        _logger = logger;
    }

    /// <summary>Raised with the provider endpoint's id after its commands were registered or removed.</summary>
    public event EventHandler<string>? CommandsChanged;

    /// <summary>Command id of one MCP tool on one endpoint.</summary>
    public static string CommandId(string endpointId, string toolName) => $"mcp.{endpointId}.{toolName}";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _endpoints.EndpointAdded += OnEndpointAdded;
        _endpoints.EndpointRemoved += OnEndpointRemoved;
        foreach (var endpoint in _endpoints.GetAll().OfType<McpClientEndpoint>())
            Attach(endpoint);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _endpoints.EndpointAdded -= OnEndpointAdded;
        _endpoints.EndpointRemoved -= OnEndpointRemoved;
        foreach (var id in _attached.Keys.ToList())
            Detach(id);
        return Task.CompletedTask;
    }

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is McpClientEndpoint endpoint) Attach(endpoint);
    }

    private void OnEndpointRemoved(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is McpClientEndpoint) Detach(e.Endpoint.Id);
    }

    private void Attach(McpClientEndpoint endpoint)
    {
        // An endpoint replaced under the same id drops the old one's commands first.
        Detach(endpoint.Id);
        var attached = new Attached(endpoint);
        attached.Handler = (_, _) => Sync(attached);
        _attached[endpoint.Id] = attached;
        endpoint.ToolsChanged += attached.Handler;
        Sync(attached);
    }

    private void Detach(string endpointId)
    {
        if (!_attached.TryRemove(endpointId, out var attached)) return;
        attached.Endpoint.ToolsChanged -= attached.Handler;
        bool any;
        lock (attached)
        {
            any = attached.CommandIds.Count > 0;
            foreach (var id in attached.CommandIds) _commands.Unregister(id);
            attached.CommandIds.Clear();
        }
        if (any) RaiseChanged(endpointId);
    }

    private void Sync(Attached attached)
    {
        var endpoint = attached.Endpoint;
        lock (attached)
        {
            var next = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tool in endpoint.Tools)
            {
                var id = CommandId(endpoint.Id, tool.Name);
                next.Add(id);
                _commands.Register(new Command
                {
                    Id = id,
                    Summary = string.IsNullOrWhiteSpace(tool.Description)
                        ? $"{tool.Name} ({endpoint.Name})"
                        : tool.Description,
                    Module = "mcp",
                    Args = [.. tool.Args],
                    Handler = (_, args, ct) => InvokeAsync(endpoint, tool, args, ct),
                });
            }
            foreach (var stale in attached.CommandIds.Where(id => !next.Contains(id)))
                _commands.Unregister(stale);
            attached.CommandIds = next;
        }
        _logger.LogInformation("MCP endpoint {Name}: {Count} tool command(s) registered", endpoint.Name, endpoint.Tools.Count);
        RaiseChanged(endpoint.Id);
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

    private void RaiseChanged(string endpointId)
    {
        try { CommandsChanged?.Invoke(this, endpointId); }
        catch (Exception ex) { _logger.LogWarning(ex, "MCP command change listener failed"); }
    }

    private sealed class Attached(McpClientEndpoint endpoint)
    {
        public McpClientEndpoint Endpoint { get; } = endpoint;
        public EventHandler Handler { get; set; } = (_, _) => { };
        public HashSet<string> CommandIds { get; set; } = new(StringComparer.Ordinal);
    }
}
