/*
 * Drives AdHocScriptRunner through every way a script run can end: stopped on request, stopped by
 * its duration, completed, or failed with a runtime error, plus refusal at start on a syntax
 * error. WaitUntilEndedAsync polls a script's Status every 10 ms for up to five seconds and
 * returns the script either way. A hang therefore shows up as a failed status check, not a stuck
 * test. Each test makes and disposes its own runner.
 */
using TelreLia.Scripting;

namespace TelreLia.Tests.Scripting;

public class AdHocScriptRunnerTests
{
    private static async Task<RunningAdHocScript> WaitUntilEndedAsync(RunningAdHocScript script)
    {
        var deadline = Environment.TickCount64 + 5000;
        while (script.Status == AdHocScriptStatus.Running && Environment.TickCount64 < deadline)
            await Task.Delay(10);
        return script;
    }

    [Fact]
    public async Task RunawayLoop_IsStoppedOnRequest()
    {
        using var runner = new AdHocScriptRunner();
        long beats = 0;
        // The counter is incremented with Interlocked, because the script calls beat on another
        // thread while the test reads it.
        runner.RegisterGlobal("beat", new Action(() => Interlocked.Increment(ref beats)));

        var script = runner.Start("loop", "while true do beat() end");
        while (Interlocked.Read(ref beats) == 0) await Task.Delay(5).WaitAsync(TimeSpan.FromSeconds(5));
        // Stop is called only after beat has run at least once, so it stops a loop that is really
        // running.
        Assert.True(runner.Stop("loop"));

        // The loop has really ended once the counter stops moving.
        long before, after = Interlocked.Read(ref beats);
        var deadline = Environment.TickCount64 + 5000;
        // Samples the counter every 50 ms until two reads in a row match or five seconds pass.
        do
        {
            before = after;
            await Task.Delay(50);
            after = Interlocked.Read(ref beats);
        } while (after != before && Environment.TickCount64 < deadline);

        Assert.Equal(before, after);
        Assert.Equal(AdHocScriptStatus.Stopped, script.Status);
        // A stopped script is gone from the runner by name, so a second Stop with that name
        // returns false.
        Assert.Null(runner.Get("loop"));
        Assert.False(runner.Stop("loop"));
    }

    [Fact]
    public async Task Duration_StopsTheScriptByItself()
    {
        using var runner = new AdHocScriptRunner();

        // durationMs 150 ends the endless loop without any Stop call.
        var script = runner.Start("timed", "while true do end", durationMs: 150);
        await WaitUntilEndedAsync(script);

        Assert.Equal(AdHocScriptStatus.Stopped, script.Status);
        Assert.Null(runner.Get("timed"));
        // The range only checks that the run lasted about the requested 150 ms or longer and ended
        // well within the timeout.
        Assert.InRange(script.ElapsedMs, 100, 5000);
    }

    [Fact]
    public async Task ScriptOutcomes_CompletedOrRuntimeError()
    {
        using var runner = new AdHocScriptRunner();

        // is_running is true inside a live script, so error('x') is never reached and the script
        // completes.
        var done = await WaitUntilEndedAsync(runner.Start("ok", "sleep(1) log.info('hi') if not is_running() then error('x') end"));
        var failed = await WaitUntilEndedAsync(runner.Start("bad", "local t = nil\nreturn t.x"));

        Assert.Equal(AdHocScriptStatus.Completed, done.Status);
        Assert.Equal(AdHocScriptStatus.Error, failed.Status);
        Assert.StartsWith("Runtime error:", failed.Error);
        // Both the completed and the failed script are still listed after they end.
        Assert.Equal(2, runner.GetAll().Count());
    }

    [Fact]
    public void SyntaxError_RefusesToStart()
    {
        using var runner = new AdHocScriptRunner();

        // The syntax error is thrown from Start itself, before anything runs.
        var ex = Assert.Throws<ScriptCompilationException>(() => runner.Start("broken", "while do"));

        Assert.StartsWith("Syntax error:", ex.Message);
        Assert.Null(runner.Get("broken"));
        // ValidateScript returns null for code that compiles.
        Assert.Null(runner.ValidateScript("return 1"));
    }
}
