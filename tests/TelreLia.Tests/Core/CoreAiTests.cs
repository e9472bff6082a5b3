/*
 * Tests the core AI pieces. AiSessionManager tracks prompt sessions per endpoint and cancels them
 * through each session's token. AiEventBus hands published events to subscribers. ToolPolicy and
 * AiVisibility decide which commands, modules and scripts an agent may use.
 */
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Core.Modules;

namespace TelreLia.Tests.Core;

public class CoreAiTests
{
    [Fact]
    public void Sessions_run_complete_and_abort_through_their_token()
    {
        var sessions = new AiSessionManager();
        var changes = new List<string>();
        // Changed passes the endpoint id of the session that changed.
        sessions.Changed += changes.Add;

        var done = sessions.Start("llm-1", "chat", "hello");
        sessions.Complete(done, "hi there", promptTokens: 3);
        var running = sessions.Start("llm-1", "chat", new string('x', 150));
        // A 150-character prompt gives a label of 121 characters, so long prompts are cut short.
        Assert.Equal(121, running.Label.Length);

        Assert.True(sessions.Abort(running.Id));
        Assert.True(running.Cts.IsCancellationRequested);
        // Fail after an abort is recorded as "aborted", not as a failure, because the abort came
        // first.
        sessions.Fail(running, "cancelled");
        Assert.Equal("aborted", sessions.Get(running.Id)!.State);
        Assert.Equal("completed", done.State);
        // Only running sessions can be aborted; a completed one returns false.
        Assert.False(sessions.Abort(done.Id));
        // No session is still running on llm-1, so nothing is counted.
        Assert.Equal(0, sessions.AbortAllForEndpoint("llm-1"));
        Assert.All(changes, c => Assert.Equal("llm-1", c));
    }

    [Fact]
    public void Event_bus_delivers_published_events()
    {
        var bus = new AiEventBus();
        AiEvent? received = null;
        bus.EventReceived += (_, e) => received = e;
        bus.Publish("llm-1", "answer", new Dictionary<string, object?> { ["text"] = "ok" });
        Assert.Equal(("llm-1", "answer"), (received!.EndpointId, received.EventId));
        Assert.Equal("ok", Assert.Single(received.Payload, kv => kv.Key == "text").Value);
    }

    [Fact]
    public void Tool_policy_and_visibility_gate_what_an_agent_may_run()
    {
        var custom = ToolPolicy.Parse("""{"mode":"custom","commands":["DMX.SET"],"modules":["audio"],"scripts":["s1"]}""");
        // Command ids match without regard to case. audio.play is not listed but is allowed
        // because its module, audio, is.
        Assert.True(custom.AllowsCommand("dmx.set", null));
        Assert.True(custom.AllowsCommand("audio.play", "audio"));
        Assert.False(custom.AllowsCommand("tc.start", "timecode"));
        Assert.True(custom.AllowsScript("S1"));
        // JSON that cannot be parsed gives a policy that allows nothing.
        Assert.False(ToolPolicy.Parse("{not json").AllowsAnything);

        var agent = new ShowContext { Surface = AiVisibility.AgentSurface };
        var hidden = new ScriptDefinition { Name = "fog", Enabled = true, AiEnabled = false };
        var disabled = new ScriptDefinition { Name = "fog", Enabled = false, AiEnabled = true };
        Assert.Contains("not available", AiVisibility.DenyScriptRun(agent, hidden));
        Assert.Contains("disabled", AiVisibility.DenyScriptRun(agent, disabled));
        // A context without the agent surface is not limited by AiEnabled.
        Assert.Null(AiVisibility.DenyScriptRun(new ShowContext(), hidden));
        // A deleted script is never listed for the agent, even with AiEnabled set.
        Assert.False(AiVisibility.ScriptListedForAgent(new ScriptDefinition { AiEnabled = true, IsDeleted = true }));
    }
}
