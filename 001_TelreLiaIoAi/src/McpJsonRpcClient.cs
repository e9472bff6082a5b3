/*
 * Sends JSON-RPC 2.0 requests and notifications as HTTP POSTs to one MCP endpoint, then unwraps
 * the results for initialization, tool listing, tool calls and pings. Every request goes through
 * SendRequestAsync. It numbers the request, posts it via PostAsync, and turns HTTP failures and
 * JSON-RPC error objects into exceptions. PostAsync keeps a session id across calls: it attaches
 * any stored id and replaces it with whatever Mcp-Session-Id a response carries. InitializeAsync
 * clears the stored id before its handshake so the server's reply can supply a fresh one.
 */
namespace TelreLia.Io.Ai;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Minimal MCP client over the Streamable-HTTP transport (MCP spec 2025-06-18).
///
/// Scope is intentionally narrow: initialize, tools/list, tools/call and ping,
/// which are enough to expose a remote MCP server's tools as commands.
/// Full client features (resources, prompts, sampling, SSE streaming
/// responses) are out of scope.
///
/// Every JSON-RPC message is an HTTP POST to the single MCP endpoint URL,
/// carrying the configured extra headers.
/// </summary>
public sealed class McpJsonRpcClient
{
    /// <summary>
    /// Sent as protocolVersion in the initialize request; the server's answer is returned in
    /// InitializeResult without being compared to this value.
    /// </summary>
    public const string ProtocolVersion = "2025-06-18";

    public sealed record InitializeResult(string? ProtocolVersion, string? ServerName, string? ServerVersion);
    public sealed record ToolCallResult(bool IsError, string Text, JsonNode Raw);

    private readonly HttpClient _http;
    private readonly string _serverUrl;
    private readonly IReadOnlyDictionary<string, string> _headers;
    /// <summary>
    /// Incremented atomically before each request, so ids start at 1 and never repeat within one
    /// client; notifications take no id.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Stays null until some response carries Mcp-Session-Id.
    /// </summary>
    private string? _sessionId;

    public McpJsonRpcClient(string serverUrl, IReadOnlyDictionary<string, string> headers, TimeSpan timeout)
    {
        _serverUrl = serverUrl;
        _headers = headers;
        _http = new HttpClient { Timeout = timeout };
    }

    public async Task<InitializeResult> InitializeAsync(CancellationToken ct)
    {
        // The initialized notification must follow a completed initialize request; sending it
        // first or skipping it leaves the session unopened. A new session starts without the
        // old session's id.
        _sessionId = null;
        var result = await SendRequestAsync("initialize", new JsonObject
        {
            ["protocolVersion"] = ProtocolVersion,
            ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = "TelreLia", ["version"] = "1.0" },
        }, ct);

        await SendNotificationAsync("notifications/initialized", null, ct);

        // Fields missing from the result stay null, and an empty response body yields three nulls.
        return new InitializeResult(
            result?["protocolVersion"]?.GetValue<string>(),
            result?["serverInfo"]?["name"]?.GetValue<string>(),
            result?["serverInfo"]?["version"]?.GetValue<string>());
    }

    public async Task<JsonArray> ListToolsAsync(CancellationToken ct)
    {
        var result = await SendRequestAsync("tools/list", new JsonObject(), ct);
        // A result without a tools array yields an empty array rather than null.
        return result?["tools"] as JsonArray ?? new JsonArray();
    }

    public async Task<ToolCallResult> CallToolAsync(string name, string argumentsJson, CancellationToken ct)
    {
        JsonObject args;
        try
        {
            // Blank input becomes {}. Valid JSON that is not an object, such as [1,2] or 5,
            // becomes an empty object, and the catch below does the same for malformed JSON.
            args = JsonNode.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson) as JsonObject
                   ?? new JsonObject();
        }
        catch (JsonException)
        {
            args = new JsonObject();
        }

        var result = await SendRequestAsync("tools/call", new JsonObject
        {
            ["name"] = name,
            ["arguments"] = args,
        }, ct);

        // A missing isError counts as success.
        var isError = result?["isError"]?.GetValue<bool>() ?? false;
        var text = ExtractContentText(result?["content"] as JsonArray);
        return new ToolCallResult(isError, text, result!);
    }

    /// <summary>"Ping" MCP method, usable as a reachability probe.</summary>
    public async Task PingAsync(CancellationToken ct)
        => await SendRequestAsync("ping", new JsonObject(), ct);

    private static string ExtractContentText(JsonArray? content)
    {
        // Text blocks contribute their text and other non-null blocks their raw JSON, joined by
        // newlines; a text block "a" followed by an image block gives "a", a newline, then the
        // image block's JSON.
        if (content is null || content.Count == 0)
            return "";
        var parts = new List<string>();
        foreach (var block in content)
        {
            var type = block?["type"]?.GetValue<string>();
            if (type == "text" && block?["text"] is { } text)
            {
                parts.Add(text.GetValue<string>());
                continue;
            }
            // Non-text content block (image, resource, audio...) — surface its
            // raw JSON rather than dropping it on the floor.
            if (block is not null)
                parts.Add(block.ToJsonString());
        }
        return string.Join("\n", parts);
    }

    private async Task<JsonObject?> SendRequestAsync(string method, JsonObject @params, CancellationToken ct)
    {
        // Interlocked keeps ids distinct even when calls on one client overlap.
        var id = Interlocked.Increment(ref _nextId);
        var body = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = method,
            ["params"] = @params,
        };

        using var res = await PostAsync(body, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        // The status is checked only after the body is read, so the first 300 characters of an
        // error body can go into the exception message.
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase}: {Truncate(raw, 300)}");
        // An empty success body returns null instead of failing to parse.
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // A literal JSON null throws here, and a non-object top-level value throws from AsObject.
        var doc = JsonNode.Parse(raw)?.AsObject() ?? throw new InvalidOperationException("Empty JSON-RPC response");
        // A response with neither an error object nor an object-valued result returns null.
        if (doc["error"] is JsonObject err)
        {
            var message = err["message"]?.GetValue<string>() ?? "Unknown MCP error";
            var code = err["code"]?.GetValue<int>();
            throw new McpRpcException(message, code);
        }
        return doc["result"] as JsonObject;
    }

    private async Task SendNotificationAsync(string method, JsonObject? @params, CancellationToken ct)
    {
        // Only the HTTP status is checked; the response body is never read.
        var body = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (@params is not null) body["params"] = @params;
        using var res = await PostAsync(body, ct);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase}");
    }

    private async Task<HttpResponseMessage> PostAsync(JsonObject body, CancellationToken ct)
    {
        // The request message is disposed when PostAsync returns, while the response stays open
        // for the caller to read and dispose.
        using var req = new HttpRequestMessage(HttpMethod.Post, _serverUrl)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (_sessionId is not null)
            req.Headers.TryAddWithoutValidation("Mcp-Session-Id", _sessionId);
        // Blank header names are skipped. Names that belong to content headers, such as
        // Content-Type, are refused by request headers and dropped without error.
        foreach (var (k, v) in _headers)
        {
            if (string.IsNullOrWhiteSpace(k)) continue;
            req.Headers.TryAddWithoutValidation(k, v);
        }
        var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any response, even a failed one, can replace the session id; when several values are
        // present, the first is used.
        if (res.Headers.TryGetValues("Mcp-Session-Id", out var sessionIds)
            && sessionIds.FirstOrDefault() is { } sessionId)
            _sessionId = sessionId;
        return res;
    }

    /// <summary>
    /// A 500-character body becomes its first 300 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..max] + "…";
}

public sealed class McpRpcException : Exception
{
    /// <summary>
    /// Code is null when the error object has no code field.
    /// </summary>
    public McpRpcException(string message, int? code) : base(message) => Code = code;
    public int? Code { get; }
}
