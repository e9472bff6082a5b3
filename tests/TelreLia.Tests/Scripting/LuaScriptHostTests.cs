/*
 * LuaScriptHost.RunAsync runs one-off scripts. Their show.* calls become command ids with named
 * arguments on a RecordingScriptCommandBus. The bus logs every call and returns results set up
 * front. show.osc.send goes straight to UDP instead of the bus. A run context with a ToolPolicy
 * turns the run into an assistant run that the policy filters. A ScriptRunTracker lets a running
 * script be stopped from outside. Failures come back in the result's Error field, not as
 * exceptions.
 */
using System.Net;
using System.Net.Sockets;
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Io.Network;
using TelreLia.Scripting;

namespace TelreLia.Tests.Scripting;

public class LuaScriptHostTests
{
    [Fact]
    public async Task ShowScript_DispatchesShowApiCallsToTheCommandBus()
    {
        var bus = new RecordingScriptCommandBus();
        // The bus returns this prepared result for that command id, which the script reads back as
        // r.data.count.
        bus.Results["audio.cartwall.list"] = CommandResult.Ok(new Dictionary<string, object?> { ["count"] = 3 });
        var host = new LuaScriptHost(bus);

        var result = await host.RunAsync("""
            show.dmx.set(1, 12, 200)
            show.audio.play("door-chime")
            show.timecode.start(2)
            show.log("done")
            local r = show.command_result("audio.cartwall.list", {})
            return r.data.count
            """);

        Assert.True(result.Success, result.Error);
        Assert.Equal(3.0, result.Value);
        Assert.Contains("done", result.Logs);
        // Each show call maps to one command id, in call order. show.log does not reach the bus at
        // all.
        Assert.Equal(["dmx.set", "audio.play", "timecode.start", "audio.cartwall.list"], bus.Calls.Select(c => c.Id));
        var dmx = bus.Calls.First().Args!;
        // The positional arguments of show.dmx.set arrive as the named args universe, channel and
        // value.
        Assert.Equal((1, 12, 200), ((int)dmx["universe"]!, (int)dmx["channel"]!, (int)dmx["value"]!));
        // Without a run context, every command runs under ShowContext.System.
        Assert.All(bus.Calls, c => Assert.Same(ShowContext.System, c.Ctx));
    }

    [Fact]
    public async Task OscSend_ReachesUdpListener()
    {
        // OSC is sent over UDP straight to this listener, so the datagram is parsed with
        // OscMessage rather than read from the bus.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        var host = new LuaScriptHost(new RecordingScriptCommandBus());

        var result = await host.RunAsync($"""show.osc.send("127.0.0.1", {port}, "/cue/go", 5, "stage")""");

        Assert.True(result.Success, result.Error);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var datagram = await listener.ReceiveAsync(cts.Token);
        var message = OscMessage.Parse(datagram.Buffer);
        Assert.NotNull(message);
        Assert.Equal("/cue/go", message.Address);
        Assert.Equal(5, message.GetInt(0));
        Assert.Equal("stage", message.GetString(1));
    }

    [Fact]
    public async Task FailedCommand_ReturnsFalseAndLogsWithoutStoppingTheScript()
    {
        var bus = new RecordingScriptCommandBus();
        // A failed command makes show.command return false and log the error, and the script
        // carries on to its return.
        bus.Results["dmx.blackout"] = CommandResult.Fail("no universe");
        var host = new LuaScriptHost(bus);

        var result = await host.RunAsync("""
            local ok = show.command("dmx.blackout", {})
            return tostring(ok) .. "-after"
            """);

        Assert.True(result.Success, result.Error);
        Assert.Equal("false-after", result.Value);
        Assert.Contains(result.Logs, l => l.Contains("no universe"));
    }

    [Fact]
    public async Task AgentRun_DeniedCommandStopsScriptBeforeTheBus()
    {
        var bus = new RecordingScriptCommandBus();
        var host = new LuaScriptHost(bus);
        // This custom policy allows only audio.play. The second call is refused before it reaches
        // the bus, so the bus records a single call. That call carries the "ai" surface and this
        // same policy object.
        var policy = new ToolPolicy { Mode = ToolPolicy.ModeCustom, Commands = ["audio.play"] };

        var result = await host.RunAsync("""
            show.audio.play("a")
            show.dmx.blackout()
            """, runContext: new ScriptRunContext { ToolPolicy = policy, CallerId = "bot" });

        Assert.False(result.Success);
        Assert.Contains(LuaScriptHost.ToolPolicyDeniedPhrase, result.Error);
        var call = Assert.Single(bus.Calls);
        Assert.Equal("audio.play", call.Id);
        Assert.Equal("ai", call.Ctx.Surface);
        Assert.Same(policy, call.Ctx.ToolPolicy);
    }

    [Fact]
    public async Task RunawayScript_IsCancelledThroughItsTrackedRun()
    {
        var tracker = new ScriptRunTracker();
        // Each run that starts is stopped 100 ms later, and the discarded task keeps the event
        // handler from blocking.
        tracker.RunStarted += run => _ = Task.Delay(100).ContinueWith(_ => tracker.Stop(run.RunId));
        var host = new LuaScriptHost(new RecordingScriptCommandBus(), runTracker: tracker);

        var run = host.RunAsync("while true do end", runContext: new ScriptRunContext { ScriptId = "s1", Source = "test" });
        // The timeout only keeps the test from hanging if cancellation never takes effect.
        var result = await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(result.Success);
        Assert.Equal("Script cancelled", result.Error);
        Assert.Empty(tracker.GetRunning());
    }

    [Fact]
    public async Task RuntimeAndSyntaxErrors_AreReportedWithTheirPosition()
    {
        var host = new LuaScriptHost(new RecordingScriptCommandBus());

        // The error is on the source's second line, so the message carries a "(2," position.
        var runtime = await host.RunAsync("local x = nil\nerror('boom')");
        var syntax = await host.RunAsync("if then");

        Assert.False(runtime.Success);
        Assert.Contains("boom", runtime.Error);
        Assert.Contains("(2,", runtime.Error);
        Assert.False(syntax.Success);
        Assert.False(string.IsNullOrEmpty(syntax.Error));
        // Validate returns null for source that parses and a non-null message for source that does
        // not.
        Assert.Null(host.Validate("return 1"));
        Assert.NotNull(host.Validate("if then"));
    }
}
