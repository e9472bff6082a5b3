// Stands in for an OpenAI-style chat-completions API (GET /v1/models, POST /v1/chat/completions).
// Its replies come from the request: a user message "call NAME {json}" asks for tool NAME when that
// tool is offered, a tool result is answered with that result, and any other user message is echoed
// with the number of user messages in the request.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Tests.Ai;

internal sealed class ChatCompletionsStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _apiKey;
    /// <summary>
    /// Locked on itself because requests arrive on server threads; the Requests property returns a
    /// copy.
    /// </summary>
    private readonly List<JsonObject> _requests = new();
    /// <summary>
    /// Shared by the whole server, so call ids run call_1, call_2 and so on across every request.
    /// </summary>
    private int _callCounter;

    /// <summary>Gets the base URL LlmEndpointOptions.BaseUrl takes (…/v1).</summary>
    public string BaseUrl { get; }

    /// <summary>Gets a copy of every chat request body received, oldest first.</summary>
    public IReadOnlyList<JsonObject> Requests { get { lock (_requests) return _requests.ToList(); } }

    private ChatCompletionsStandIn(WebApplication app, string baseUrl, string apiKey)
    {
        _app = app;
        BaseUrl = baseUrl;
        _apiKey = apiKey;
    }

    public static async Task<ChatCompletionsStandIn> StartAsync(string apiKey)
    {
        // The route handlers use this variable, which is assigned only once the host has started
        // and its address is known for BaseUrl.
        ChatCompletionsStandIn? standIn = null;
        var (app, address) = await LoopbackHost.StartAsync(a =>
        {
            // Lists each distinct model named in chat requests received so far, so it is empty
            // before the first one.
            a.MapGet("/v1/models", (HttpContext ctx) => standIn!.Authorized(ctx)
                ? Results.Json(new { data = standIn.Requests.Select(r => new { id = r["model"]?.GetValue<string>() }).Distinct() })
                : Unauthorized());
            a.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
            {
                if (!standIn!.Authorized(ctx)) return Unauthorized();
                var body = (JsonObject)(await JsonNode.ParseAsync(ctx.Request.Body))!;
                // The body is recorded before the reply is built, so tests can inspect exactly
                // what was sent.
                lock (standIn._requests) standIn._requests.Add(body);
                return Results.Content(standIn.Reply(body).ToJsonString(), "application/json");
            });
        });
        standIn = new ChatCompletionsStandIn(app, address + "/v1", apiKey);
        return standIn;
    }

    /// <summary>
    /// Accepts only an exact "Bearer " plus the key.
    /// </summary>
    private bool Authorized(HttpContext ctx) => ctx.Request.Headers.Authorization == "Bearer " + _apiKey;

    private static IResult Unauthorized() =>
        Results.Json(new { error = new { message = "Incorrect API key provided" } }, statusCode: 401);

    private JsonObject Reply(JsonObject body)
    {
        var messages = (JsonArray)body["messages"]!;
        var last = (JsonObject)messages[^1]!;
        var offered = (body["tools"] as JsonArray ?? [])
            .Select(t => t?["function"]?["name"]?.GetValue<string>()).ToHashSet();
        JsonObject message;

        // A tool result is matched to its call by tool_call_id, searching earlier assistant
        // tool_calls for the tool's name.
        if (last["role"]!.GetValue<string>() == "tool")
        {
            var callId = last["tool_call_id"]!.GetValue<string>();
            var name = messages.SelectMany(m => m?["tool_calls"] as JsonArray ?? [])
                .First(c => c?["id"]?.GetValue<string>() == callId)!["function"]!["name"]!.GetValue<string>();
            message = Text($"Tool {name} returned {last["content"]!.GetValue<string>()}");
        }
        else
        {
            // Accepts content as a plain string or as an array whose first part holds the text.
            var text = last["content"] is JsonValue v ? v.GetValue<string>() : last["content"]![0]!["text"]!.GetValue<string>();
            // At most three parts, so the arguments keep their spaces: "call timecode_create
            // {"name":"AI clock"}" splits into call, timecode_create and the JSON.
            var parts = text.Split(' ', 3);
            // A name that was not offered falls through to the echo, which is how a refused tool
            // shows up in tests.
            if (parts.Length >= 2 && parts[0] == "call" && offered.Contains(parts[1]))
            {
                message = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = null,
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "call_" + Interlocked.Increment(ref _callCounter),
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = parts[1], ["arguments"] = parts.Length > 2 ? parts[2] : "{}" },
                    }),
                };
            }
            else
            {
                // Counts user messages in the whole request, so a growing count shows history
                // being resent.
                var users = messages.Count(m => m?["role"]?.GetValue<string>() == "user");
                message = Text($"You said '{text}'; {users} user message(s) so far.");
            }
        }

        // Usage is simple arithmetic: 10 prompt tokens per message and the reply's JSON length as
        // completion tokens.
        return new JsonObject
        {
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = messages.Count * 10,
                ["completion_tokens"] = message.ToJsonString().Length,
            },
        };
    }

    private static JsonObject Text(string text) => new() { ["role"] = "assistant", ["content"] = text };

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
