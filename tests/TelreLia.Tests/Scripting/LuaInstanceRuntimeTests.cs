/*
 * Each test starts one Lua package through TempLuaPackage and a LuaInstanceRuntime, then calls
 * script functions by name with InvokeAsync. RecordingLuaHostBindings captures whatever the script
 * pushes back through the plugin table: variables, status, events and logs. The assertions check
 * those captures and the runtime's Stats counters. DeviceModule returns a table of functions, and
 * the runtime reaches those by name. FailingConnect instead defines a bare global connect and
 * returns nothing, so both layouts are exercised.
 */
using TelreLia.Scripting.Runtime;

namespace TelreLia.Tests.Scripting;

public class LuaInstanceRuntimeTests
{
    /// <summary>
    /// Each function serves a different test. The top-level print runs at load, so it shows up as a
    /// boot log. init copies cfg.host and connect sets a status and schedules a 20 ms timer. action
    /// emits an event and returns a nested table. spin never returns, so the watchdog has something
    /// to abort. flood emits ten events for the rate limiter, and ping is a cheap call to show the
    /// instance still answers.
    /// </summary>
    private const string DeviceModule = """
        print("booting", 1)
        local M = {}
        function M.init(cfg) plugin.set_variable("host", cfg.host) end
        function M.connect()
          plugin.set_status("Healthy", "up")
          plugin.timer.after(20, function() plugin.set_variable("timer", true) end)
        end
        function M.action(id, args)
          plugin.emit("did", { id = id, n = args.n })
          return { ok = true, list = { 1, 2 } }
        end
        function M.spin() while true do end end
        function M.flood() for i = 1, 10 do plugin.emit("e", { i = i }) end end
        function M.ping() return "pong" end
        return M
        """;

    [Fact]
    public async Task Instance_BootsRunsLifecycleAndActionsThenStops()
    {
        using var package = new TempLuaPackage(DeviceModule);
        var bindings = new RecordingLuaHostBindings();
        var runtime = await package.StartAsync(bindings);

        await runtime.InvokeAsync("init", [new Dictionary<string, object?> { ["host"] = "10.0.0.5" }]);
        await runtime.InvokeAsync("connect", []);
        var value = await runtime.InvokeAsync("action", ["go", new Dictionary<string, object?> { ["n"] = 2 }]);

        // FromDynValue and then ToJsonFriendly turn the returned Lua table into plain dictionaries
        // and lists. Lua numbers come back as doubles, which is why the list is 1.0, 2.0 and the
        // emitted n is 2.0.
        var result = Assert.IsType<Dictionary<string, object?>>(LuaMarshal.ToJsonFriendly(LuaMarshal.FromDynValue(value)));
        Assert.Equal(true, result["ok"]);
        Assert.Equal([1.0, 2.0], Assert.IsType<List<object?>>(result["list"]));
        Assert.Equal("10.0.0.5", bindings.Variables["host"]);
        Assert.Equal(("Healthy", "up"), bindings.Status);
        var ev = Assert.Single(bindings.Events);
        Assert.Equal(("did", "go", 2.0), (ev.Id, ev.Payload!["id"], ev.Payload["n"]));
        // print joins its arguments with a tab and logs at Info, so print("booting", 1) is
        // recorded as "booting\t1".
        Assert.Contains(bindings.Logs, l => l == (LuaLogLevel.Info, "booting\t1"));
        // The timer fires 20 ms after connect on its own schedule, so the test waits for the
        // variable instead of reading Variables straight away.
        Assert.Equal(true, await bindings.WaitForVariableAsync("timer"));

        await runtime.StopAsync(TimeSpan.FromSeconds(1));
        // Once the runtime is stopped, any further invocation throws, even of a harmless function.
        await Assert.ThrowsAsync<LuaRuntimeException>(() => runtime.InvokeAsync("ping", []));
    }

    [Fact]
    public async Task Watchdog_AbortsRunawayHandlerAndTheInstanceKeepsWorking()
    {
        using var package = new TempLuaPackage(DeviceModule);
        // The record copy changes only the deadline; every other option keeps its default.
        var options = LuaRuntimeOptions.Default with { HandlerDeadline = TimeSpan.FromMilliseconds(200) };
        await using var runtime = await package.StartAsync(new RecordingLuaHostBindings(), options);

        // The outer 10 s WaitAsync only keeps the test from hanging if the 200 ms watchdog never
        // fires.
        var ex = await Assert.ThrowsAsync<LuaWatchdogTimeoutException>(() => runtime.InvokeAsync("spin", []).WaitAsync(TimeSpan.FromSeconds(10)));
        // A successful ping right after the abort shows that the abort does not fault or stop the
        // instance.
        var after = await runtime.InvokeAsync("ping", []);

        Assert.Contains("'spin' exceeded its 200 ms deadline", ex.Message);
        Assert.Equal("pong", after.String);
        Assert.Equal(1, runtime.Stats.WatchdogAborts);
        // A name the module does not define gives a plain LuaRuntimeException, not a watchdog
        // timeout.
        await Assert.ThrowsAsync<LuaRuntimeException>(() => runtime.InvokeAsync("nothing", []));
    }

    [Fact]
    public async Task FailingConnect_FaultsTheInstance()
    {
        using var package = new TempLuaPackage("function connect() error('no device') end");
        var bindings = new RecordingLuaHostBindings();
        await using var runtime = await package.StartAsync(bindings);
        RuntimeFaultedEventArgs? fault = null;
        // The handler is attached before the call, and the assertions expect fault to be set by
        // the time the failed InvokeAsync has completed.
        runtime.Faulted += (_, e) => fault = e;

        var ex = await Assert.ThrowsAsync<LuaRuntimeException>(() => runtime.InvokeAsync("connect", []));

        Assert.Contains("no device", ex.Message);
        Assert.NotNull(fault);
        Assert.Contains("'connect' failed", fault.Reason);
        Assert.Equal(1, runtime.Stats.Faults);
        // Once faulted, the instance refuses further calls, so the same connect throws again.
        await Assert.ThrowsAsync<LuaRuntimeException>(() => runtime.InvokeAsync("connect", []));
    }

    [Fact]
    public async Task EmitsBeyondTheBurst_AreDroppedAndCounted()
    {
        using var package = new TempLuaPackage(DeviceModule);
        var bindings = new RecordingLuaHostBindings();
        // With a burst of 3 and 0.001 tokens per second, a new token would take about 1000 s, so
        // none refill during the test. Of flood's ten emits, 1 to 3 pass and the remaining 7 are
        // dropped.
        var options = LuaRuntimeOptions.Default with { EmitBurst = 3, EmitSustainedPerSecond = 0.001 };
        await using var runtime = await package.StartAsync(bindings, options);

        await runtime.InvokeAsync("flood", []);

        Assert.Equal([1.0, 2.0, 3.0], bindings.Events.Select(e => e.Payload!["i"]));
        Assert.Equal(7, runtime.Stats.EmitsDropped);
    }

    [Fact]
    public async Task EntryOutsideThePackage_FailsToBoot()
    {
        using var package = new TempLuaPackage("return {}");
        var runtime = new LuaInstanceRuntime();
        // The entry path "../main.lua" resolves above package.Root, so StartAsync must reject it
        // before any script runs.
        var descriptor = new LuaInstanceDescriptor("x", package.Root, "../main.lua", new HashSet<string>(),
            new Dictionary<string, object?>(), new RecordingLuaHostBindings());

        var ex = await Assert.ThrowsAsync<LuaRuntimeException>(() => runtime.StartAsync(descriptor));

        Assert.Contains("escapes the package root", ex.Message);
        // This runtime is created directly rather than through StartAsync with await using, so it
        // is disposed by hand after the failed start.
        await runtime.DisposeAsync();
    }
}
