// Stands in for an external MCP server (Streamable HTTP, JSON replies) on 127.0.0.1 and a free
// port: initialize / notifications/initialized / tools/list / tools/call / ping. Tools are added
// by the test with a handler that computes the result from the call's arguments; tools/list is
// refused until the client has sent notifications/initialized. Each initialize opens a session whose
// Mcp-Session-Id every later request must carry (400 without it).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Tests.Ai;

/// <summary>
/// One POST route at /mcp handles the whole protocol. Session and initialization checks run before
/// Handle, so Handle only sees requests that carry an issued session id or are themselves
/// initialize.
/// </summary>
internal sealed class McpServerStandIn : IAsyncDisposable
{
    /// <summary>
    /// The schema is kept as text and parsed again for each tools/list reply. A JsonNode can belong
    /// to only one parent, so each reply needs its own copy.
    /// </summary>
    private sealed record Tool(string Name, string Description, string InputSchemaJson, Func<JsonObject, (bool IsError, string Text)> Handler);

    private readonly WebApplication _app;
    private readonly Dictionary<string, Tool> _tools = new();
    /// <summary>
    /// Serves as its own lock. It records an empty string when a request carries no X-Show-Token
    /// header.
    /// </summary>
    private readonly List<string> _headers = new();
    /// <summary>
    /// Session ids issued by initialize. None is ever removed, so an old id stays valid.
    /// </summary>
    private readonly HashSet<string> _sessions = new();
    /// <summary>
    /// One flag shared by all sessions. Any initialize clears it until a notifications/initialized
    /// arrives.
    /// </summary>
    private bool _initialized;

    /// <summary>Gets the MCP endpoint URL McpClientEndpointOptions.ServerUrl takes.</summary>
    public string Url { get; }

    /// <summary>Gets the X-Show-Token header of every request, in order.</summary>
    public IReadOnlyList<string> TokensSeen { get { lock (_headers) return _headers.ToList(); } }

    private McpServerStandIn(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    public static async Task<McpServerStandIn> StartAsync()
    {
        McpServerStandIn? s = null;
        var (app, address) = await LoopbackHost.StartAsync(a =>
            a.MapPost("/mcp", async (HttpContext ctx) =>
            {
                // The token is recorded before any check, so requests later refused with 400 are
                // counted too.
                lock (s!._headers) s._headers.Add(ctx.Request.Headers["X-Show-Token"].ToString());
                var request = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
                // The id set is read and written under its own lock, because requests can arrive
                // concurrently.
                lock (s._sessions)
                {
                    if (request["method"]?.GetValue<string>() == "initialize")
                    {
                        // Format "N" gives 32 hex digits with no dashes. The client must echo this
                        // id in Mcp-Session-Id on later requests.
                        var session = Guid.NewGuid().ToString("N");
                        s._sessions.Add(session);
                        ctx.Response.Headers["Mcp-Session-Id"] = session;
                    }
                    else if (!s._sessions.Contains(ctx.Request.Headers["Mcp-Session-Id"].ToString()))
                        return Results.BadRequest();
                }
                // Handle returns null for notifications, which are answered with 202 and no body.
                var reply = s.Handle(request);
                return reply is null ? Results.StatusCode(202) : Results.Content(reply.ToJsonString(), "application/json");
            }));
        s = new McpServerStandIn(app, address + "/mcp");
        return s;
    }

    public void AddTool(string name, string description, string inputSchemaJson, Func<JsonObject, (bool IsError, string Text)> handler)
    {
        // Adding a name that already exists replaces that tool.
        lock (_tools) _tools[name] = new Tool(name, description, inputSchemaJson, handler);
    }

    public void RemoveTool(string name)
    {
        lock (_tools) _tools.Remove(name);
    }

    /// <summary>
    /// A request without an id is a notification. It gets no reply, and only
    /// notifications/initialized changes state.
    /// </summary>
    private JsonObject? Handle(JsonObject request)
    {
        var method = request["method"]!.GetValue<string>();
        // The id is cloned because the original still belongs to the request object.
        var id = request["id"]?.DeepClone();
        var p = request["params"] as JsonObject ?? new JsonObject();
        if (id is null)
        {
            if (method == "notifications/initialized") _initialized = true;
            return null;
        }

        switch (method)
        {
            // initialize clears the flag and echoes the client's protocolVersion, so version
            // negotiation always agrees with the client.
            case "initialize":
                _initialized = false;
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = p["protocolVersion"]?.DeepClone(),
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "show-tools", ["version"] = "2.1" },
                });
            // ping is answered even before initialization.
            case "ping":
                return Result(id, new JsonObject());
        }
        // Only tools/list, tools/call and unknown methods reach this point, and each is refused
        // with -32002 until initialized.
        if (!_initialized) return Error(id, -32002, "Server not initialized");

        // Locked so that a reply sees a consistent tool set while a test adds or removes tools.
        lock (_tools)
        {
            switch (method)
            {
                case "tools/list":
                    return Result(id, new JsonObject
                    {
                        ["tools"] = new JsonArray(_tools.Values.Select(t => (JsonNode)new JsonObject
                        {
                            ["name"] = t.Name,
                            ["description"] = t.Description,
                            ["inputSchema"] = JsonNode.Parse(t.InputSchemaJson),
                        }).ToArray()),
                    });
                case "tools/call":
                    // A missing name is looked up as "", which never matches, so the call is
                    // answered with -32602.
                    if (!_tools.TryGetValue(p["name"]?.GetValue<string>() ?? "", out var tool))
                        return Error(id, -32602, $"Unknown tool: {p["name"]}");
                    // Missing or non-object arguments reach the handler as an empty object.
                    var (isError, text) = tool.Handler(p["arguments"] as JsonObject ?? new JsonObject());
                    return Result(id, new JsonObject
                    {
                        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                        ["isError"] = isError,
                    });
                // Any other id-bearing method gets -32601.
                default:
                    return Error(id, -32601, $"Method not found: {method}");
            }
        }
    }

    /// <summary>
    /// Builds the JSON-RPC 2.0 success envelope around the caller's id.
    /// </summary>
    private static JsonObject Result(JsonNode id, JsonObject result) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    /// <summary>
    /// Builds the JSON-RPC 2.0 error envelope.
    /// </summary>
    private static JsonObject Error(JsonNode id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
