/*
 * Exercises the LLM chat endpoint against a local chat-completions server started with a known
 * key, which records every request body so the tests can inspect the messages and tools that were
 * sent. Two fakes feed the endpoint: a tool catalog that counts how often it is asked for tools,
 * and an invoker that records each tool call and echoes its arguments back inside a fired result.
 * Each test builds the endpoint through CreateEndpoint, opens it and sends prompts. A prompt of
 * the form "call name {json}" is expected to make the server answer with a call to that tool, so a
 * whole tool round can be driven and checked.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Ai;
using TelreLia.Io.Ai;

namespace TelreLia.Tests.Ai;

public class AiChatTests
{
    /// <summary>
    /// The key the server is started with; the refusal test passes a different key to
    /// CreateEndpoint so that its requests are answered with a 401.
    /// </summary>
    private const string Key = "sk-show";

    /// <summary>
    /// Offers the single command tool cue_go and counts its calls, so a test can prove whether the
    /// endpoint consulted the catalog at all.
    /// </summary>
    private sealed class CueCatalog : IToolCatalog
    {
        public int Calls;

        public Task<IReadOnlyList<ToolDefinition>> GetToolsAsync(ToolPolicy policy, CancellationToken ct = default)
        {
            // The counter is incremented atomically so that overlapping requests cannot lose a
            // count.
            Interlocked.Increment(ref Calls);
            IReadOnlyList<ToolDefinition> tools =
            [
                new("cue_go", "Fires a cue", """{"type":"object","properties":{"cue":{"type":"number"}}}""", ToolKind.Command, "cue.go", "cues"),
            ];
            return Task.FromResult(tools);
        }
    }

    private sealed class RecordingInvoker : IToolInvoker
    {
        /// <summary>
        /// Every invocation in order, as (tool, raw arguments JSON, caller id); the list itself is
        /// also the lock object.
        /// </summary>
        public readonly List<(string Name, string Args, string CallerId)> Calls = new();

        public Task<ToolResult> InvokeAsync(string toolName, string argumentsJson, ToolPolicy policy, string callerId, CancellationToken ct = default)
        {
            lock (Calls) Calls.Add((toolName, argumentsJson, callerId));
            // Wraps the arguments in a fired object, so {"cue":5} becomes {"fired":{"cue":5}},
            // which the first test then finds in the reply text.
            return Task.FromResult(ToolResult.Success($"{{\"fired\":{argumentsJson}}}"));
        }
    }

    /// <summary>
    /// Builds the endpoint with the venue line "Venue: Hall A", which the first test expects at the
    /// end of the system prompt; a fresh session manager and event bus are made unless a test
    /// passes its own in order to observe them.
    /// </summary>
    private static LlmEndpoint CreateEndpoint(string baseUrl, string key, ToolPolicy policy, IToolCatalog catalog, IToolInvoker invoker,
        bool memory = false, IAiEventBus? events = null, AiSessionManager? sessions = null) =>
        new("chat", new LlmEndpointOptions(baseUrl, key, "show-model", "Venue: Hall A", 0.2, 256, policy, memory),
            sessions ?? new AiSessionManager(), events ?? new AiEventBus(), catalog, invoker, NullLogger<LlmEndpoint>.Instance);

    /// <summary>
    /// Reads the role of a request message; the null-forgiving operators let a missing field fail
    /// the test with an exception.
    /// </summary>
    private static string Role(JsonNode? message) => message!["role"]!.GetValue<string>();

    [Fact]
    public async Task SendAsync_runs_a_tool_round_and_keeps_the_conversation()
    {
        await using var api = await ChatCompletionsStandIn.StartAsync(Key);
        var invoker = new RecordingInvoker();
        await using var llm = CreateEndpoint(api.BaseUrl, Key, ToolPolicy.All, new CueCatalog(), invoker);
        await llm.OpenAsync();
        Assert.Equal(TelreLia.Core.Endpoints.EndpointHealthState.Healthy, llm.Health.State);

        // The conversation id "desk" keeps this turn and the next one in the same history.
        var first = await llm.SendAsync("call cue_go {\"cue\":5}", conversation: "desk");
        Assert.True(first.Ok, first.Error);
        Assert.Equal("Tool cue_go returned {\"fired\":{\"cue\":5}}", first.Text);
        // The caller id handed to the invoker is the endpoint id with an "llm:" prefix.
        Assert.Equal(("cue_go", "{\"cue\":5}", "llm:" + llm.Id), Assert.Single(invoker.Calls));

        var requests = api.Requests;
        // One turn makes two requests: the first gets the tool call back, the second sends the
        // tool result and gets the final text.
        Assert.Equal(2, requests.Count);
        var round = (JsonArray)requests[1]["messages"]!;
        // The second request replays the whole round: the system prompt, the user prompt, the
        // assistant message carrying tool_calls, and the tool reply.
        Assert.Equal(["system", "user", "assistant", "tool"], round.Select(Role));
        var system = round[0]!["content"]!.GetValue<string>();
        // The system prompt is the shared base instructions followed by the venue line from the
        // options.
        Assert.StartsWith(ShowAgentInstructions.Base.Trim(), system);
        Assert.EndsWith("Venue: Hall A", system);
        // The tool reply must quote the id of the call it answers.
        Assert.Equal(round[2]!["tool_calls"]![0]!["id"]!.GetValue<string>(), round[3]!["tool_call_id"]!.GetValue<string>());
        Assert.Equal("cue_go", requests[0]["tools"]![0]!["function"]!["name"]!.GetValue<string>());

        var second = await llm.SendAsync("thanks", conversation: "desk");
        Assert.Equal("You said 'thanks'; 2 user message(s) so far.", second.Text);
        var followUp = (JsonArray)api.Requests[2]["messages"]!;
        // The follow-up keeps only the final assistant text of the first turn, not its tool call
        // or tool reply, so the server counts two user messages.
        Assert.Equal(["system", "user", "assistant", "user"], followUp.Select(Role));
        Assert.Equal(first.Text, followUp[2]!["content"]!.GetValue<string>());

        var detail = llm.GetConversation("desk")!;
        // Four stored messages, two prompts and two answers; the title is taken from the first
        // prompt.
        Assert.Equal(4, detail.Messages.Count);
        Assert.Equal("call cue_go {\"cue\":5}", detail.Title);
    }

    [Fact]
    public async Task Memory_tools_save_notes_that_reach_the_next_prompt()
    {
        await using var api = await ChatCompletionsStandIn.StartAsync(Key);
        var catalog = new CueCatalog();
        var invoker = new RecordingInvoker();
        var events = new AiEventBus();
        var updates = new List<AiEvent>();
        // Collects only memory_updated events, so the count checks that one save raised exactly
        // one event.
        events.EventReceived += (_, e) => { if (e.EventId == "memory_updated") updates.Add(e); };
        // With ToolPolicy.None and memory enabled, the only tools offered are the two memory
        // tools.
        await using var llm = CreateEndpoint(api.BaseUrl, Key, ToolPolicy.None, catalog, invoker, memory: true, events: events);
        await llm.OpenAsync();

        var saved = await llm.SendAsync("call memory_append {\"note\":\"Mute channel 7 at intermission\"}");
        Assert.True(saved.Ok, saved.Error);
        Assert.Contains("\"saved\":true", saved.Text);
        Assert.Equal("Mute channel 7 at intermission", llm.Memory.Notes);
        Assert.Single(updates);
        // The endpoint handles the memory call itself: the invoker never runs and the catalog is
        // never asked.
        Assert.Empty(invoker.Calls);
        Assert.Equal(0, catalog.Calls);
        Assert.Equal([AgentMemory.AppendToolName, AgentMemory.ReplaceToolName],
            ((JsonArray)api.Requests[0]["tools"]!).Select(t => t!["function"]!["name"]!.GetValue<string>()));

        await llm.SendAsync("hello");
        // The latest request's system prompt now carries the saved notes under a Persistent memory
        // heading.
        var system = api.Requests[^1]["messages"]![0]!["content"]!.GetValue<string>();
        Assert.Contains("## Persistent memory", system);
        Assert.Contains("Mute channel 7 at intermission", system);
    }

    [Fact]
    public async Task Agent_memory_refuses_overflow_and_rolls_back_a_failed_save()
    {
        var memory = new AgentMemory(true, "first");
        // Appending a note as long as MaxNotesLength on top of the existing "first" exceeds the
        // limit, so the append is refused, nothing changes, and the error points to the replace
        // tool.
        var (full, changed) = await memory.HandleToolCallAsync(AgentMemory.AppendToolName,
            $$"""{"note":"{{new string('x', AgentMemory.MaxNotesLength)}}"}""");
        Assert.False(full.Ok);
        Assert.False(changed);
        Assert.Contains(AgentMemory.ReplaceToolName, full.Error);
        Assert.Equal("first", memory.Notes);

        // A failing persist hook must leave the notes as they were and surface the exception
        // message in the error.
        memory.PersistAsync = (_, _) => throw new IOException("disk full");
        var (failed, _) = await memory.HandleToolCallAsync(AgentMemory.ReplaceToolName, """{"notes":"second"}""");
        Assert.Contains("disk full", failed.Error);
        Assert.Equal("first", memory.Notes);

        memory.PersistAsync = null;
        // With no persist hook, replacing with an empty string clears the notes, and
        // ComposeSystemInstructions then returns the base text unchanged, with no memory section.
        var (cleared, clearedChanged) = await memory.HandleToolCallAsync(AgentMemory.ReplaceToolName, """{"notes":""}""");
        Assert.True(cleared.Ok && clearedChanged);
        Assert.Equal("", memory.Notes);
        Assert.Equal("base", memory.ComposeSystemInstructions("base"));

        // Disabled memory offers no tools and refuses calls, even when notes are stored.
        var disabled = new AgentMemory(false, "kept");
        Assert.Empty(disabled.GetToolDefinitions());
        Assert.False((await disabled.HandleToolCallAsync(AgentMemory.AppendToolName, """{"note":"n"}""")).Result.Ok);
    }

    [Fact]
    public async Task A_refused_request_fails_the_turn_and_keeps_no_history()
    {
        await using var api = await ChatCompletionsStandIn.StartAsync(Key);
        var sessions = new AiSessionManager();
        await using var llm = CreateEndpoint(api.BaseUrl, "wrong-key", ToolPolicy.None, new CueCatalog(), new RecordingInvoker(), sessions: sessions);

        // Sending before OpenAsync fails at once without contacting the server.
        var closed = await llm.SendAsync("hello");
        Assert.Equal("LLM endpoint is not running", closed.Error);

        await llm.OpenAsync();
        // Opening with a key the server refuses leaves the endpoint Degraded rather than Healthy.
        Assert.Equal(TelreLia.Core.Endpoints.EndpointHealthState.Degraded, llm.Health.State);
        var refused = await llm.SendAsync("hello", conversation: "desk");
        Assert.False(refused.Ok);
        Assert.Contains("401", refused.Error);
        // A failed turn stores no conversation, but its session is still kept with the state
        // failed.
        Assert.Null(llm.GetConversation("desk"));
        Assert.Equal("failed", sessions.Get(refused.SessionId!)!.State);
    }

    [Fact]
    public async Task SendScopedAsync_uses_the_callers_tools_and_returns_the_new_messages()
    {
        await using var api = await ChatCompletionsStandIn.StartAsync(Key);
        var catalog = new CueCatalog();
        await using var llm = CreateEndpoint(api.BaseUrl, Key, ToolPolicy.All, catalog, new RecordingInvoker(), memory: true);
        await llm.OpenAsync();
        var tools = new List<ToolDefinition>
        {
            new("lamp_on", "Turns a lamp on", """{"type":"object","properties":{"lamp":{"type":"string"}}}""", ToolKind.Command, null, null),
        };
        var invoked = new List<string>();
        // The scope supplies its own system text and tools and routes every tool call to this
        // delegate, which records the call id, name and arguments and reports a failure; History
        // adds one earlier user message.
        var scope = new LlmScopedSession("Plugin author helper", tools, (id, name, args, _) =>
        {
            invoked.Add($"{id}:{name}:{args}");
            return Task.FromResult(ToolResult.Failure("lamp is unplugged"));
        }, History: [new JsonObject { ["role"] = "user", ["content"] = "earlier" }]);

        var result = await llm.SendScopedAsync("call lamp_on {\"lamp\":\"L1\"}", scope);
        Assert.True(result.Ok, result.Error);
        // A failed tool result reaches the model as an error object, which the server echoes back.
        Assert.Equal("Tool lamp_on returned {\"error\":\"lamp is unplugged\"}", result.Text);
        Assert.Equal(["call_1:lamp_on:{\"lamp\":\"L1\"}"], invoked);
        // NewMessages holds only what this turn added: the assistant tool call, the tool reply and
        // the final answer, without the prompt or the scope's History.
        Assert.Equal(["assistant", "tool", "assistant"], result.NewMessages.Select(m => Role(m)));
        var sent = api.Requests[0];
        // The request carries the scope's system text, the History message, then the prompt; only
        // the scope's tool is offered, without the memory tools, and the catalog is never asked.
        Assert.Equal(["system", "user", "user"], ((JsonArray)sent["messages"]!).Select(Role));
        Assert.Equal("Plugin author helper", sent["messages"]![0]!["content"]!.GetValue<string>());
        Assert.Equal(["lamp_on"], ((JsonArray)sent["tools"]!).Select(t => t!["function"]!["name"]!.GetValue<string>()));
        Assert.Equal(0, catalog.Calls);

        // With MaxToolIterations at zero the requested tool is not run and the reply text is
        // empty, so invoked still holds only the first call.
        var capped = await llm.SendScopedAsync("call lamp_on {}", scope with { MaxToolIterations = 0 });
        Assert.True(capped.Ok);
        Assert.Equal("", capped.Text);
        Assert.Single(invoked);
    }
}
