/*
 * A script can call a public function of another script as show.scripts.<slug>.<name>. The targets
 * come from a ListScriptCallCatalog handed to LuaScriptHost. Each cross-script call is recorded in
 * two stores: a ScriptLastRunStore, read by script id, and an activity entry in ScriptActivityLog.
 * Agent runs, those with a ToolPolicy in their context, cannot see or call scripts marked
 * AiEnabled: false. Operator runs can.
 */
using TelreLia.Core.Ai;
using TelreLia.Scripting;

namespace TelreLia.Tests.Scripting;

public class LuaScriptCallTests
{
    /// <summary>
    /// This is the callee library. add is public and bad raises an error. _secret's leading
    /// underscore makes it private, so callers cannot reach it.
    /// </summary>
    private const string MathLib = """
        function add(a, b) return a + b end
        function bad() error("nope") end
        function _secret() return 42 end
        """;

    /// <summary>
    /// The host is returned together with its last-run store and activity log, so each test can
    /// inspect what a call recorded.
    /// </summary>
    private static (LuaScriptHost Host, ScriptLastRunStore LastRuns, ScriptActivityLog Activity) CreateHost(params ScriptCallTarget[] targets)
    {
        var lastRuns = new ScriptLastRunStore();
        var activity = new ScriptActivityLog();
        var host = new LuaScriptHost(new RecordingScriptCommandBus(), scriptCalls: new ListScriptCallCatalog(targets),
            lastRuns: lastRuns, activity: activity);
        return (host, lastRuns, activity);
    }

    [Fact]
    public async Task ScriptCallsAnotherScriptsFunction_AndTheCallIsRecorded()
    {
        // The third argument, "mathlib", is the name the callee is reached by under show.scripts.
        var (host, lastRuns, activity) = CreateHost(new ScriptCallTarget("id-math", "Math", "mathlib", MathLib, true));

        var result = await host.RunAsync("return show.scripts.mathlib.add(2, 3)");

        Assert.True(result.Success, result.Error);
        Assert.Equal(5.0, result.Value);
        var record = lastRuns.Get("id-math");
        Assert.NotNull(record);
        Assert.True(record.Success);
        // The last run records the call as function name plus arguments, and the run is stored
        // under the callee's id, not the caller's.
        Assert.Equal("add(2, 3)", record.Invocation);
        Assert.Equal(5.0, record.Value);
        Assert.Equal("executed", Assert.Single(activity.GetAll()).Outcome);
    }

    [Fact]
    public async Task FailingCallee_FailsTheCallerAndIsRecordedAsFailed()
    {
        var (host, lastRuns, activity) = CreateHost(new ScriptCallTarget("id-math", "Math", "mathlib", MathLib, true));

        var failed = await host.RunAsync("show.scripts.mathlib.bad()");
        // pcall catches the callee's error, so the caller succeeds. The callee's run is still
        // recorded as failed, as the later asserts show.
        var caught = await host.RunAsync("return pcall(show.scripts.mathlib.bad)");

        Assert.False(failed.Success);
        Assert.Contains("show.scripts.mathlib.bad failed", failed.Error);
        Assert.Contains("nope", failed.Error);
        Assert.True(caught.Success, caught.Error);
        Assert.False(lastRuns.Get("id-math")!.Success);
        // Both calls to bad log a "failed" activity entry, the caught one included.
        Assert.All(activity.GetAll(), e => Assert.Equal("failed", e.Outcome));
    }

    [Theory]
    [InlineData("return show.scripts.mathlib._secret()", "is private")]
    [InlineData("return show.scripts.mathlib.missing()", "does not define a 'missing' function")]
    public async Task PrivateOrMissingFunctions_CannotBeCalled(string source, string expected)
    {
        var (host, _, _) = CreateHost(new ScriptCallTarget("id-math", "Math", "mathlib", MathLib, true));

        var result = await host.RunAsync(source);

        Assert.False(result.Success);
        Assert.Contains(expected, result.Error);
    }

    [Fact]
    public async Task AgentRun_HidesScriptsNotEnabledForAssistants()
    {
        // Here the target has AiEnabled: false, and ToolPolicy.All in the agent context does not
        // override that. Listing shows nil, get() names the reason, and a run without a context
        // can still call add.
        var (host, lastRuns, _) = CreateHost(new ScriptCallTarget("id-hidden", "Hidden", "hidden", MathLib, true, AiEnabled: false));
        var agent = new ScriptRunContext { ToolPolicy = ToolPolicy.All };

        var listed = await host.RunAsync("return show.scripts.hidden == nil", runContext: agent);
        var called = await host.RunAsync("return show.scripts.get('hidden').add(1, 1)", runContext: agent);
        var operatorRun = await host.RunAsync("return show.scripts.hidden.add(1, 1)");

        Assert.Equal(true, listed.Value);
        Assert.False(called.Success);
        Assert.Contains("not available to assistants", called.Error);
        Assert.Equal(2.0, operatorRun.Value);
    }
}
