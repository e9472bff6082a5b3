using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TelreLia.Io.Ai;

/// <summary>
/// Client for an OpenAI-style chat-completions API: POST {BaseUrl}/chat/completions for a
/// turn, GET {BaseUrl}/models as a reachability probe.
/// </summary>
public sealed class OpenAiCompatibleClient
{
    /// <summary>One model turn: its text, the assistant message to append to the history, the
    /// tool calls it asks for and the token usage it reports.</summary>
    public sealed record ChatResponse(
        string? Text,
        JsonObject AssistantMessage,
        IReadOnlyList<ChatToolCall> ToolCalls,
        int? PromptTokens,
        int? CompletionTokens);

    /// <summary>One function call the model asks for; ArgumentsJson is the model's raw argument text.</summary>
    public sealed record ChatToolCall(string Id, string Name, string ArgumentsJson);

    private readonly HttpClient _http = new();
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public OpenAiCompatibleClient(string baseUrl, string apiKey)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
    }

    /// <summary>Lists the server's models; throws when the API cannot be reached or refuses the key.</summary>
    public async Task ProbeAsync(CancellationToken ct)
    {
        using var request = CreateRequest(HttpMethod.Get, "/models");
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>Sends the messages (and tools, when given) and returns the first choice.</summary>
    public async Task<ChatResponse> ChatAsync(
        string model,
        JsonArray messages,
        JsonArray? tools,
        double? temperature,
        int? maxTokens,
        string? reasoningEffort,
        CancellationToken ct)
    {
        // The callers keep appending to their arrays, so the request carries copies.
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = messages.DeepClone(),
        };
        if (tools is not null && tools.Count > 0) body["tools"] = tools.DeepClone();
        if (temperature is not null) body["temperature"] = temperature;
        if (maxTokens is not null) body["max_tokens"] = maxTokens;
        if (!string.IsNullOrWhiteSpace(reasoningEffort)) body["reasoning_effort"] = reasoningEffort;

        using var request = CreateRequest(HttpMethod.Post, "/chat/completions");
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        var doc = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) as JsonObject
                  ?? throw new InvalidOperationException("Chat completion returned no JSON object");
        var message = doc["choices"]?[0]?["message"] as JsonObject
                      ?? throw new InvalidOperationException("Chat completion returned no message");

        var assistant = (JsonObject)message.DeepClone();
        assistant["role"] = "assistant";

        var calls = new List<ChatToolCall>();
        if (message["tool_calls"] is JsonArray toolCalls)
        {
            foreach (var call in toolCalls)
            {
                var function = call?["function"];
                if (function?["name"]?.GetValue<string>() is not { } name) continue;
                calls.Add(new ChatToolCall(
                    call?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"),
                    name,
                    function["arguments"]?.GetValue<string>() ?? "{}"));
            }
        }

        var text = message["content"] is JsonValue content && content.TryGetValue<string>(out var s) ? s : null;
        return new ChatResponse(
            text,
            assistant,
            calls,
            doc["usage"]?["prompt_tokens"]?.GetValue<int>(),
            doc["usage"]?["completion_tokens"]?.GetValue<int>());
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, _baseUrl + path);
        // Local servers often need no key; the header is then left out.
        if (!string.IsNullOrWhiteSpace(_apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        return request;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var raw = await response.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException(
            $"{(int)response.StatusCode} {response.ReasonPhrase}: {(raw.Length <= 300 ? raw : raw[..300] + "…")}",
            null,
            response.StatusCode);
    }
}
