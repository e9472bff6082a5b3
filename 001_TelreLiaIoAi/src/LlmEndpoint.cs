/*
 * Sends prompts to an OpenAI-compatible chat API and loops over the model's tool calls until it
 * replies without any tool calls or an iteration cap is hit. SendAsync builds the request from
 * several parts: system instructions wrapped by agent memory, optional stored conversation
 * history, and a user message that can carry image attachments. It offers catalog tools plus
 * endpoint-local memory tools, sends memory calls to AgentMemory and all other calls to the shared
 * invoker. SendScopedAsync runs the same loop with a caller-supplied prompt, history, tools and
 * tool callback, and returns the messages it produced. Both register a session, publish events and
 * add token counts to running totals that CheckHealthAsync reports.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Ai;

/// <summary>
/// OpenAI-compatible LLM endpoint. Prompts, tool calls and responses are exchanged
/// through <see cref="OpenAiCompatibleClient"/>.
/// </summary>
public sealed class LlmEndpoint : EndpointBase, IToolPolicyHost, IAgentMemoryHost
{
    /// <summary>
    /// Cap for SendAsync's loop. Iterations 0 through 7 may run tools and iteration 8 always stops,
    /// so at most nine chat requests are made; any tool calls in the ninth reply are ignored and
    /// its text is returned.
    /// </summary>
    private const int MaxToolIterations = 8;

    private readonly LlmEndpointOptions _options;
    // Writable so it can be updated at runtime via UpdateToolPolicyAsync.
    private volatile ToolPolicy _toolPolicy;
    /// <summary>
    /// Holds the notes and the memory tools; built once from the options and changed later only
    /// through UpdateAgentMemoryAsync or the memory tool calls.
    /// </summary>
    private readonly AgentMemory _memory;
    private readonly OpenAiCompatibleClient _client;
    private readonly AiSessionManager _sessions;
    private readonly IAiEventBus _events;
    private readonly IToolCatalog _toolCatalog;
    private readonly IToolInvoker _toolInvoker;
    private readonly IEndpointMessageLog? _messageLog;
    private readonly ILogger _logger;
    /// <summary>
    /// Per-conversation history store.
    /// </summary>
    private readonly LlmConversationStore _conversations = new(LlmConversationStore.DefaultMaxMessages);
    /// <summary>
    /// Running totals over both send methods, added only when a send succeeds; the token counters
    /// are changed with Interlocked because sends can run concurrently.
    /// </summary>
    private long _totalPromptTokens;
    private long _totalCompletionTokens;
    private int _totalRequests;

    public LlmEndpoint(
        string name,
        LlmEndpointOptions options,
        AiSessionManager sessions,
        IAiEventBus events,
        IToolCatalog toolCatalog,
        IToolInvoker toolInvoker,
        ILogger<LlmEndpoint> logger,
        IEndpointMessageLog? messageLog = null)
        : base(name)
    {
        _options = options;
        // Later policy updates replace only this field; options.ToolPolicy keeps its startup
        // value.
        _toolPolicy = options.ToolPolicy;
        _memory = new AgentMemory(options.EnableAgentMemory, options.MemoryNotes);
        // One client per endpoint, reused by the probes and by every chat request.
        _client = new OpenAiCompatibleClient(options.BaseUrl, options.ApiKey);
        _sessions = sessions;
        _events = events;
        _toolCatalog = toolCatalog;
        _toolInvoker = toolInvoker;
        _messageLog = messageLog;
        _logger = logger;
    }

    public override EndpointKind Kind => EndpointKind.Llm;
    public override EndpointDirection Direction => EndpointDirection.Bidirectional;
    public override string ProviderType => "llm";
    public LlmEndpointOptions Options => _options;
    public string Model => _options.Model;
    public AgentMemory Memory => _memory;

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // The endpoint opens even when the API cannot be reached; it is then reported as degraded.
        try
        {
            // A cancellation here propagates out of OpenAsync, and IsOpen keeps its previous
            // value.
            await _client.ProbeAsync(ct);
            IsOpen = true;
            SetHealth(EndpointHealth.Healthy($"Connected — model {_options.Model}"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            IsOpen = true;
            SetHealth(EndpointHealth.Degraded($"API not reachable: {ex.Message}"));
        }
    }

    public override Task CloseAsync(CancellationToken ct = default)
    {
        // Aborting sessions cancels their Cts, so in-flight sends on this endpoint end through
        // their "aborted" catch and return a failure instead of throwing.
        _sessions.AbortAllForEndpoint(Id);
        return base.CloseAsync(ct);
    }

    public override async Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // A closed endpoint reports its last recorded health without probing the API.
        if (!IsOpen)
        {
            return Health;
        }

        EndpointHealth health;
        try
        {
            await _client.ProbeAsync(ct);
            health = EndpointHealth.Healthy($"Connected — model {_options.Model}");
        }
        catch (OperationCanceledException)
        {
            // A cancelled probe leaves the previous health and its metrics untouched.
            return Health;
        }
        catch (Exception ex)
        {
            health = EndpointHealth.Degraded($"API not reachable: {ex.Message}");
        }

        // Counts only this endpoint's sessions whose state is exactly "running".
        int active = _sessions.GetForEndpoint(Id).Count(s => s.State == "running");
        health.Metrics["model"] = _options.Model;
        health.Metrics["activeSessions"] = active;
        health.Metrics["totalRequests"] = _totalRequests;
        health.Metrics["promptTokens"] = Interlocked.Read(ref _totalPromptTokens);
        health.Metrics["completionTokens"] = Interlocked.Read(ref _totalCompletionTokens);
        // Reports the mode of whatever policy is current now, which may differ from the one a
        // running send is using.
        health.Metrics["toolAccess"] = _toolPolicy.Mode;
        SetHealth(health);
        return health;
    }

    /// <summary>
    /// Takes effect with the next send; sends already in progress keep the policy they copied.
    /// </summary>
    public Task UpdateToolPolicyAsync(ToolPolicy policy, CancellationToken ct = default)
    {
        _toolPolicy = policy;
        return Task.CompletedTask;
    }

    public Task UpdateAgentMemoryAsync(string notes, CancellationToken ct = default)
    {
        _memory.SetNotes(notes);
        return Task.CompletedTask;
    }

    public async Task<LlmResponse> SendAsync(
        string message,
        IReadOnlyList<LlmAttachment>? attachments = null,
        string? conversation = null,
        CancellationToken ct = default)
    {
        // No session is started here, so the failure carries an empty session id.
        if (!IsOpen)
        {
            return new LlmResponse(false, "", "LLM endpoint is not running", "");
        }

        // Registering the session gives it its own Cts, which the session manager can cancel
        // independently of the caller's token.
        AiSessionInfo session = _sessions.Start(Id, "text", message);
        LogMessage("Info", $"Prompt: {Truncate(message, 500)}");
        _events.Publish(Id, "prompt", new()
        {
            ["sessionId"] = session.Id,
            ["text"] = message,
            ["conversation"] = conversation
        });

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Cts.Token);
        // The linked token fires on either the caller's token or a session abort; the catch
        // filters below check session.Cts to tell the two apart.
        try
        {
            var messages = new JsonArray();
            // The configured prompt is composed first and memory wraps the result; if the result
            // is blank, no system message is sent at all.
            string systemInstructions = _memory.ComposeSystemInstructions(
                ShowAgentInstructions.Compose(_options.SystemPrompt, false));
            if (!string.IsNullOrWhiteSpace(systemInstructions))
            {
                messages.Add(new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = systemInstructions
                });
                LogMessage("Info", $"System instructions sent: {Truncate(systemInstructions, 2000)}");
            }
            else
            {
                LogMessage("Info", "System instructions sent: <none>");
            }

            if (conversation is not null)
            {
                // History goes between the system message and the new user message, so the model
                // reads it in chronological order.
                foreach (JsonObject historyMessage in _conversations.GetHistory(conversation))
                {
                    messages.Add(historyMessage);
                }
            }

            JsonObject userMessage = BuildUserMessage(message, attachments);
            // The original stays without a parent so it can be handed to the conversation store
            // afterwards; a System.Text.Json node can belong to only one parent.
            messages.Add(userMessage.DeepClone());
            // Read once so that tool listing and every invocation in this request use the same
            // policy.
            ToolPolicy policy = _toolPolicy;
            JsonArray? tools = await BuildToolsArrayAsync(policy, linked.Token);
            if (tools is not null && tools.Count > 0)
            {
                // The names are used only for the log line; a tool without a readable name appears
                // as "<unnamed>".
                string toolNames = string.Join(", ", tools.Select(tool =>
                    tool?["function"]?["name"]?.GetValue<string>() ?? "<unnamed>"));
                LogMessage("Info", $"Tools sent ({tools.Count}): {Truncate(toolNames, 2000)}");
            }
            else
            {
                LogMessage("Info", "Tools sent: <none>");
            }

            string text = "";
            // Null until the first reply arrives; afterwards each count is at least 0, because
            // missing usage figures count as 0.
            int? promptTokens = null;
            int? completionTokens = null;

            for (int iteration = 0; ; iteration++)
            {
                OpenAiCompatibleClient.ChatResponse response = await _client.ChatAsync(
                    _options.Model, messages, tools, _options.Temperature, _options.MaxTokens,
                    _options.ReasoningEffort, linked.Token);
                // Usage is summed over all rounds; for example, replies reporting 120 and then 340
                // prompt tokens give 460.
                promptTokens = (promptTokens ?? 0) + (response.PromptTokens ?? 0);
                completionTokens = (completionTokens ?? 0) + (response.CompletionTokens ?? 0);
                // The assistant message, including its tool calls, has to come before the tool
                // messages that answer it by tool_call_id.
                messages.Add(response.AssistantMessage.DeepClone());

                // The text returned is the final reply's text, or empty if it had none.
                if (response.ToolCalls.Count == 0 || iteration >= MaxToolIterations)
                {
                    text = response.Text ?? "";
                    break;
                }

                // Memory tools are handled by this endpoint; all others go through the
                // shared tool invoker. Results are returned in the order of the calls.
                foreach (OpenAiCompatibleClient.ChatToolCall call in response.ToolCalls)
                {
                    // Checked before each call, so an abort takes effect between tool calls rather
                    // than only at the next chat request.
                    linked.Token.ThrowIfCancellationRequested();
                    session.ToolCalls++;
                    _events.Publish(Id, "tool_called",
                        new() { ["sessionId"] = session.Id, ["tool"] = call.Name, ["arguments"] = call.ArgumentsJson });
                    LogMessage("Info", $"Tool called: {call.Name}({Truncate(call.ArgumentsJson, 500)})");
                    ToolResult result;
                    // Memory tools are handled here only while memory is enabled; otherwise a call
                    // with a memory tool name goes to the shared invoker like any other call.
                    if (_memory.Enabled && _memory.IsMemoryTool(call.Name))
                    {
                        (ToolResult memoryResult, bool memoryChanged) =
                            await _memory.HandleToolCallAsync(call.Name, call.ArgumentsJson, linked.Token);
                        result = memoryResult;
                        if (memoryChanged)
                        {
                            _events.Publish(Id, "memory_updated",
                                new() { ["sessionId"] = session.Id, ["tool"] = call.Name, ["totalCharacters"] = _memory.Notes.Length });
                        }
                    }
                    else
                    {
                        // The policy copied at the start and the caller tag "llm:" plus the
                        // endpoint id go with every invocation.
                        result = await _toolInvoker.InvokeAsync(call.Name, call.ArgumentsJson, policy, "llm:" + Id, linked.Token);
                    }
                    LogMessage(result.Ok ? "Info" : "Warning", $"Tool result ({call.Name}): {Truncate(result.Ok ? result.OutputJson : result.Error ?? "failed", 500)}");
                    _events.Publish(Id, "tool_result",
                        new() { ["sessionId"] = session.Id, ["tool"] = call.Name, ["ok"] = result.Ok, ["result"] = result.Ok ? result.OutputJson : result.Error });
                    // A failed call is sent back to the model as a JSON object {"error": ...}, so
                    // the model can see the failure.
                    messages.Add(new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = call.Id,
                        ["content"] = result.Ok ? result.OutputJson : JsonSerializer.Serialize(new { error = result.Error })
                    });
                }
            }

            // Only the original user message and the final text are passed on; intermediate
            // assistant and tool messages are not stored.
            if (conversation is not null)
            {
                AppendConversation(conversation, userMessage, text);
            }
            // Totals are updated only on this success path; failed or aborted sends add nothing.
            Interlocked.Add(ref _totalPromptTokens, promptTokens ?? 0);
            Interlocked.Add(ref _totalCompletionTokens, completionTokens ?? 0);
            Interlocked.Increment(ref _totalRequests);
            _sessions.Complete(session, text, promptTokens, completionTokens);
            _events.Publish(Id, "response_received",
                new() { ["sessionId"] = session.Id, ["text"] = text, ["conversation"] = conversation, ["promptTokens"] = promptTokens, ["completionTokens"] = completionTokens });
            LogMessage("Info", $"Response received: {Truncate(text, 500)}");

            return new LlmResponse(true, text, null, session.Id);
        }
        catch (OperationCanceledException) when (session.Cts.IsCancellationRequested)
        {
            _sessions.Fail(session, "Aborted by operator");
            _events.Publish(Id, "response_failed", new() { ["sessionId"] = session.Id, ["error"] = "aborted" });
            LogMessage("Warning", "Response failed: aborted");
            return new LlmResponse(false, "", "Aborted", session.Id);
        }
        catch (OperationCanceledException)
        {
            _sessions.Fail(session, "Cancelled");
            _events.Publish(Id, "response_failed", new() { ["sessionId"] = session.Id, ["error"] = "cancelled" });
            LogMessage("Warning", "Response failed: cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LLM prompt failed on endpoint {Name}", Name);
            _sessions.Fail(session, ex.Message);
            _events.Publish(Id, "response_failed", new() { ["sessionId"] = session.Id, ["error"] = ex.Message });
            LogMessage("Error", $"Response failed: {Truncate(ex.Message, 500)}");
            return new LlmResponse(false, "", ex.Message, session.Id);
        }
    }

    /// <summary>
    /// Runs one scoped turn against a caller-supplied conversation with tools invoked
    /// through a caller callback. Unlike <see cref="SendAsync"/> this never touches the
    /// endpoint-conversation store or the agent-memory tools.
    /// </summary>
    public async Task<LlmScopedResult> SendScopedAsync(
        string message, LlmScopedSession scope, CancellationToken ct = default)
    {
        // Like SendAsync, no session exists yet, so the session id is empty.
        if (!IsOpen)
        {
            return new LlmScopedResult(false, "", "LLM endpoint is not running", "", []);
        }

        // The session kind comes from the scope instead of the fixed "text" that SendAsync uses.
        AiSessionInfo session = _sessions.Start(Id, scope.SessionKind, message);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Cts.Token);
        // Declared outside try so the messages produced so far are still returned when the turn is
        // aborted or fails.
        var newMessages = new List<JsonObject>();
        try
        {
            var messages = new JsonArray();
            // Only the scope's prompt is used; agent memory does not wrap it.
            if (!string.IsNullOrWhiteSpace(scope.SystemPrompt))
            {
                messages.Add(new JsonObject { ["role"] = "system", ["content"] = scope.SystemPrompt });
            }
            // Cloned so the caller's history objects are never re-parented into this array; a null
            // history counts as empty.
            foreach (JsonObject historyMessage in scope.History ?? [])
            {
                messages.Add(historyMessage.DeepClone());
            }
            // Scoped turns send plain text with no attachments.
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = message });

            // The scope's tools alone make up the list; an empty list becomes null, and neither
            // catalog tools nor memory tools are added.
            JsonArray? tools = ToToolsArray(scope.Tools);
            string text = "";
            int? promptTokens = null;
            int? completionTokens = null;

            for (int iteration = 0; ; iteration++)
            {
                OpenAiCompatibleClient.ChatResponse response = await _client.ChatAsync(
                    _options.Model, messages, tools, _options.Temperature, _options.MaxTokens,
                    _options.ReasoningEffort, linked.Token);
                promptTokens = (promptTokens ?? 0) + (response.PromptTokens ?? 0);
                completionTokens = (completionTokens ?? 0) + (response.CompletionTokens ?? 0);
                messages.Add(response.AssistantMessage.DeepClone());
                // A separate clone is kept for the caller, since the node added to messages now
                // has a parent.
                newMessages.Add((JsonObject)response.AssistantMessage.DeepClone());

                // The cap is per scope; for example, MaxToolIterations 3 allows up to four chat
                // requests.
                if (response.ToolCalls.Count == 0 || iteration >= scope.MaxToolIterations)
                {
                    text = response.Text ?? "";
                    break;
                }

                foreach (OpenAiCompatibleClient.ChatToolCall call in response.ToolCalls)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    session.ToolCalls++;
                    _events.Publish(Id, "tool_called",
                        new() { ["sessionId"] = session.Id, ["tool"] = call.Name, ["arguments"] = call.ArgumentsJson });
                    // The callback also receives the call id, so the caller can match results to
                    // calls.
                    ToolResult result = await scope.InvokeToolAsync(call.Id, call.Name, call.ArgumentsJson, linked.Token);
                    // A failed call that still produced output returns that output to the model.
                    bool useOutput = result.Ok || result.OutputJson is not (null or "" or "{}");
                    string content = useOutput
                        ? result.OutputJson
                        : JsonSerializer.Serialize(new { error = result.Error });
                    var toolMessage = new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = call.Id,
                        ["content"] = content
                    };
                    messages.Add(toolMessage);
                    newMessages.Add((JsonObject)toolMessage.DeepClone());
                }
            }

            // No conversation store and no message log are touched here; only the shared counters,
            // the session and the events are updated.
            Interlocked.Add(ref _totalPromptTokens, promptTokens ?? 0);
            Interlocked.Add(ref _totalCompletionTokens, completionTokens ?? 0);
            Interlocked.Increment(ref _totalRequests);
            _sessions.Complete(session, text, promptTokens, completionTokens);
            _events.Publish(Id, "response_received",
                new()
                {
                    ["sessionId"] = session.Id,
                    ["text"] = text,
                    ["promptTokens"] = promptTokens,
                    ["completionTokens"] = completionTokens
                });
            return new LlmScopedResult(true, text, null, session.Id, newMessages);
        }
        catch (OperationCanceledException) when (session.Cts.IsCancellationRequested)
        {
            _sessions.Fail(session, "Aborted by operator");
            _events.Publish(Id, "response_failed", new() { ["sessionId"] = session.Id, ["error"] = "aborted" });
            return new LlmScopedResult(false, "", "Aborted", session.Id, newMessages);
        }
        catch (OperationCanceledException)
        {
            _sessions.Fail(session, "Cancelled");
            _events.Publish(Id, "response_failed", new() { ["sessionId"] = session.Id, ["error"] = "cancelled" });
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scoped LLM prompt failed on endpoint {Name}", Name);
            _sessions.Fail(session, ex.Message);
            _events.Publish(Id, "response_failed", new() { ["sessionId"] = session.Id, ["error"] = ex.Message });
            return new LlmScopedResult(false, "", ex.Message, session.Id, newMessages);
        }
    }

    /// <summary>
    /// Clears the stored history of one conversation key; the next SendAsync for that key starts
    /// without history.
    /// </summary>
    public void ResetConversation(string conversation) => _conversations.Remove(conversation);

    /// <summary>
    /// Returns whatever count the store's Clear reports.
    /// </summary>
    public int ResetAllConversations() => _conversations.Clear();

    public IReadOnlyList<LlmConversationStore.ConversationSummary> ListConversations() =>
        _conversations.List();

    public LlmConversationStore.ConversationDetail? GetConversation(string conversation) =>
        _conversations.Get(conversation);

    private void AppendConversation(string conversation, JsonObject userMessage, string assistantText)
    {
        // Wrapper around the store. The user message passed in has no parent, which is why
        // SendAsync added a clone to the request instead.
        _conversations.Append(conversation, userMessage, assistantText);
    }

    private static JsonObject BuildUserMessage(string message, IReadOnlyList<LlmAttachment>? attachments)
    {
        // Without attachments the content is a plain string; with attachments it becomes an array
        // of parts.
        if (attachments is null || attachments.Count == 0)
        {
            return new JsonObject { ["role"] = "user", ["content"] = message };
        }

        // The text part always comes first, followed by one image_url part for each attachment
        // that resolves.
        var parts = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = message }
        };
        foreach (LlmAttachment attachment in attachments)
        {
            string? url = ResolveAttachmentUrl(attachment);
            // Attachments that cannot be resolved are skipped, so the content may end up holding
            // only the text part.
            if (url is not null)
            {
                parts.Add(new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = url }
                });
            }
        }

        return new JsonObject { ["role"] = "user", ["content"] = parts };
    }

    private static string? ResolveAttachmentUrl(LlmAttachment attachment)
    {
        // A non-blank Url takes priority over Path and is passed through unchanged.
        if (!string.IsNullOrWhiteSpace(attachment.Url))
        {
            return attachment.Url;
        }

        // A blank path or a file that does not exist makes the attachment skippable instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(attachment.Path) || !File.Exists(attachment.Path))
        {
            return null;
        }

        // The extension is lowercased first, so "shot.PNG" maps to image/png; any other extension,
        // including none, is sent as image/jpeg.
        string mime = Path.GetExtension(attachment.Path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };
        // The whole file is read into memory and base64 encoded, which makes the URL about a third
        // larger than the file.
        byte[] bytes = File.ReadAllBytes(attachment.Path);
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }

    private async Task<JsonArray?> BuildToolsArrayAsync(ToolPolicy policy, CancellationToken ct)
    {
        // Catalog tools are fetched only when the policy allows any access; otherwise the list
        // starts as null.
        JsonArray? tools = policy.AllowsAnything
            ? ToToolsArray(await _toolCatalog.GetToolsAsync(policy, ct))
            : null;
        // Agent-memory tools are endpoint-local: they edit this endpoint's own
        // memory rather than go through the shared system tool catalog.
        foreach ((string name, string description, string parametersJson) in _memory.GetToolDefinitions())
        {
            // The array is created only when the first memory tool appears, so with no catalog
            // tools and no memory tools the result stays null.
            tools ??= [];
            tools.Add(new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = JsonNode.Parse(parametersJson)
                }
            });
        }

        return tools;
    }

    /// <summary>Converts neutral catalog definitions into the OpenAI <c>tools</c> array.</summary>
    private static JsonArray? ToToolsArray(IReadOnlyList<ToolDefinition> tools)
    {
        if (tools.Count == 0)
        {
            return null;
        }

        var array = new JsonArray();
        foreach (ToolDefinition tool in tools)
        {
            array.Add(new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = JsonNode.Parse(tool.ParametersJsonSchema)
                }
            });
        }

        return array;
    }

    private void LogMessage(string level, string message)
    {
        // Does nothing when no message log was supplied to the constructor.
        _messageLog?.Write(Id, level, message);
    }

    private static string Truncate(string value, int maxLength)
    {
        // For example, a 600-character value with maxLength 500 becomes its first 500 characters
        // plus "…", 501 characters in all.
        return value.Length <= maxLength ? value : value[..maxLength] + "…";
    }
}
