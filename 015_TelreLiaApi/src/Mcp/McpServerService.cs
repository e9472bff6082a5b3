/*
 * Turns one parsed JSON-RPC message into a response object. HandleAsync reads the id, method and
 * params, picks a handler by method name, and wraps the handler's result or a method-not-found
 * error in a JSON-RPC 2.0 envelope that carries the request's id. Tool listing and tool calls go
 * to the injected catalog and invoker, always with ToolPolicy.All, and calls are tagged with the
 * source "mcp".
 */
using System.Text.Json.Nodes;
using TelreLia.Core.Ai;

namespace TelreLia.Api.Mcp;

/// <summary>
/// The program's own MCP server (JSON-RPC over HTTP at <c>/api/v1/mcp</c>): initialize, ping,
/// tools/list and tools/call over the AI tool catalog with every tool allowed.
/// </summary>
public sealed class McpServerService
{
    /// <summary>The protocol version answered when the client names none.</summary>
    public const string ProtocolVersion = "2025-06-18";

    private readonly IToolCatalog _catalog;
    private readonly IToolInvoker _invoker;

    public McpServerService(IToolCatalog catalog, IToolInvoker invoker)
    {
        _catalog = catalog;
        _invoker = invoker;
    }

    /// <summary>
    /// Answers one JSON-RPC message. A notification (no id) gets no answer: null.
    /// </summary>
    public async Task<JsonObject?> HandleAsync(JsonObject message, CancellationToken ct = default)
    {
        // The id is cloned because a JsonNode can have only one parent; the original still belongs
        // to message, so attaching it to the response would throw.
        var id = message["id"]?.DeepClone();
        if (id is null)
        {
            return null;
        }
        // GetValue throws when method is not a string, and only McpMethodNotFoundException is
        // caught below, so that exception and any from the catalog or invoker leave HandleAsync.
        var method = message["method"]?.GetValue<string>();
        var @params = message["params"] as JsonObject;
        try
        {
            // initialize echoes the client's protocolVersion (a client sending "2024-11-05" gets
            // "2024-11-05" back). A missing method is null and reaches the default arm, giving
            // "Method not found: ".
            JsonObject result = method switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = @params?["protocolVersion"]?.GetValue<string>() ?? ProtocolVersion,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "TelreLia", ["version"] = "1.0" },
                },
                "ping" => new JsonObject(),
                "tools/list" => await ListToolsAsync(ct),
                "tools/call" => await CallToolAsync(@params, ct),
                _ => throw new McpMethodNotFoundException(method),
            };
            return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }
        catch (McpMethodNotFoundException ex)
        {
            // -32601 is the JSON-RPC code for an unknown method.
            return new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = -32601, ["message"] = ex.Message },
            };
        }
    }

    private async Task<JsonObject> ListToolsAsync(CancellationToken ct)
    {
        var tools = new JsonArray();
        // Each schema string is parsed into a node, so a schema that is not valid JSON throws out
        // of the listing.
        foreach (var tool in await _catalog.GetToolsAsync(ToolPolicy.All, ct))
        {
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["inputSchema"] = JsonNode.Parse(tool.ParametersJsonSchema),
            });
        }
        return new JsonObject { ["tools"] = tools };
    }

    private async Task<JsonObject> CallToolAsync(JsonObject? @params, CancellationToken ct)
    {
        // A missing name is passed on as "", and the arguments are reserialized to JSON text,
        // defaulting to "{}".
        var name = @params?["name"]?.GetValue<string>() ?? "";
        var arguments = @params?["arguments"]?.ToJsonString() ?? "{}";
        var result = await _invoker.InvokeAsync(name, arguments, ToolPolicy.All, "mcp", ct);
        // A failed tool call is a normal result with isError true, not a JSON-RPC error: Ok false
        // with Error "boom" gives content text "boom".
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = result.Ok ? result.OutputJson : result.Error }),
            ["isError"] = !result.Ok,
        };
    }

    private sealed class McpMethodNotFoundException(string? method) : Exception($"Method not found: {method}");
}
