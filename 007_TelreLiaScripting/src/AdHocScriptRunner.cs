using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;

namespace TelreLia.Scripting;

/// <summary>
/// Manages ad-hoc MoonSharp scripts running outside of the trigger system.
/// Scripts are started by ID and can be stopped at any time via <see cref="Stop"/>.
/// A dedicated Lua debugger injects periodic cancellation checks so the runner
/// can preempt infinite loops even when the script doesn't yield.
/// An optional duration timer automatically stops the script after a set time.
/// </summary>
public class AdHocScriptRunner : IDisposable
{
    /// <summary>
    /// Entries are removed on stop, so a stopped script drops out of the map, and a completed or
    /// failed one stays until its id is stopped or reused.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunningAdHocScript> _scripts = new();
    private readonly ILogger<AdHocScriptRunner>? _logger;
    /// <summary>
    /// Applied to each script when it starts, so a global registered later reaches only scripts
    /// started after it; the list is not locked against a concurrent Start.
    /// </summary>
    private readonly List<(string Name, object Value)> _globalRegistrations = new();

    private bool _disposed;

    public AdHocScriptRunner(ILogger<AdHocScriptRunner>? logger = null)
    {
        _logger = logger;

        // Register custom logging API for Lua scripts
        UserData.RegisterType<LuaLogApi>(InteropAccessMode.Default);
    }

    /// <summary>
    /// Registers a global variable accessible from Lua scripts.
    /// Used for DMX access and other capabilities.
    /// </summary>
    public void RegisterGlobal(string name, object value)
    {
        // A [MoonSharpUserData] object (such as LuaDmxApi) converts only once its type is registered.
        if (value.GetType().IsDefined(typeof(MoonSharpUserDataAttribute), true))
            UserData.RegisterType(value.GetType(), InteropAccessMode.Default);
        _globalRegistrations.Add((name, value));
    }

    /// <summary>
    /// Validates Lua code without executing it.
    /// </summary>
    /// <returns>Null if valid, error message if invalid.</returns>
    public string? ValidateScript(string code)
    {
        try
        {
            // A throwaway Script with the same sandbox preset as execution, so code that parses
            // here parses there; LoadString compiles without running anything.
            var script = new Script(CoreModules.Preset_SoftSandbox);
            script.LoadString(code);
            return null;
        }
        catch (SyntaxErrorException ex)
        {
            return $"Syntax error: {ex.Message}";
        }
        catch (Exception ex)
        {
            return $"Compilation error: {ex.Message}";
        }
    }

    /// <summary>
    /// Starts an ad-hoc script. If a script with the same ID is already running, it will be stopped first.
    /// </summary>
    /// <param name="id">Unique identifier for this script execution.</param>
    /// <param name="code">Lua source code to execute.</param>
    /// <param name="durationMs">Optional duration in milliseconds. 0 = run until stopped manually.</param>
    /// <returns>The running script handle.</returns>
    public RunningAdHocScript Start(string id, string code, int durationMs = 0)
    {
        // Stop existing script with same ID
        Stop(id);

        // Validate syntax before running
        var validationError = ValidateScript(code);
        if (validationError is not null)
            throw new ScriptCompilationException(validationError);

        // One source per run; cancelling it stops the Lua debugger check, sleep and is_running for
        // that run only.
        var cts = new CancellationTokenSource();

        var runningScript = new RunningAdHocScript
        {
            Id = id,
            Code = code,
            DurationMs = durationMs,
            StartedAt = DateTime.UtcNow,
            Status = AdHocScriptStatus.Running,
            CancellationSource = cts,
        };

        // Registered before the task starts, so a Stop or timer firing right away can find and
        // cancel the entry.
        _scripts[id] = runningScript;

        // Run the script on a background thread
        runningScript.ExecutionTask = Task.Run(() => ExecuteScript(runningScript, cts.Token), cts.Token);

        // Start duration timer if specified
        if (durationMs > 0)
        {
            // One-shot timer: Timeout.Infinite as the period means it fires once after durationMs,
            // e.g. 5000 stops the script 5 s after Start.
            runningScript.TimeoutTimer = new System.Threading.Timer(_ =>
            {
                _logger?.LogInformation("Ad-hoc script '{Id}' exceeded duration of {Duration}ms, stopping", id, durationMs);
                // Stop looks the id up again, so if the id was restarted meanwhile, the newer run
                // under that id is stopped.
                Stop(id);
            }, null, durationMs, Timeout.Infinite);
        }

        _logger?.LogInformation("Ad-hoc script '{Id}' started (duration: {Duration}ms)", id, durationMs);

        return runningScript;
    }

    /// <summary>
    /// Stops a running ad-hoc script by ID.
    /// </summary>
    /// <returns>True if the script was found and stopped.</returns>
    public bool Stop(string id)
    {
        // TryRemove makes Stop idempotent: a second call, or the timer racing a manual stop,
        // returns false and does nothing more.
        if (!_scripts.TryRemove(id, out var script)) return false;

        // Set before cancelling so callers holding the handle see Stopped even while the worker
        // thread is still unwinding.
        script.Status = AdHocScriptStatus.Stopped;
        script.StoppedAt = DateTime.UtcNow;
        script.TimeoutTimer?.Dispose();

        try
        {
            // The source is never disposed here, so the catch only covers a source disposed
            // elsewhere.
            script.CancellationSource?.Cancel();
        }
        catch (ObjectDisposedException) { }

        _logger?.LogInformation("Ad-hoc script '{Id}' stopped", id);
        return true;
    }

    /// <summary>
    /// Gets all currently tracked ad-hoc scripts (running, completed or failed).
    /// </summary>
    public IEnumerable<RunningAdHocScript> GetAll() => _scripts.Values.OrderByDescending(s => s.StartedAt);

    /// <summary>
    /// Gets a specific ad-hoc script by ID.
    /// </summary>
    public RunningAdHocScript? Get(string id) =>
        _scripts.TryGetValue(id, out var script) ? script : null;

    private void ExecuteScript(RunningAdHocScript runningScript, CancellationToken cancellationToken)
    {
        try
        {
            // A fresh Script per run keeps Lua globals and state from leaking between runs.
            var script = new Script(CoreModules.Preset_SoftSandbox);

            // Attach debugger for cancellation support
            script.AttachDebugger(new CancellationDebugger(cancellationToken));

            // Register globals (DMX access, etc.)
            foreach (var (name, value) in _globalRegistrations)
            {
                script.Globals[name] = value;
            }

            // Register logging API
            script.Globals["log"] = new LuaLogApi(_logger, $"adhoc:{runningScript.Id}");

            // Register sleep function that checks cancellation
            script.Globals["sleep"] = new Action<int>(ms =>
            {
                // Checked first so sleep(0) or a negative value still honours a pending stop
                // before Task.Delay runs.
                cancellationToken.ThrowIfCancellationRequested();
                // Wait with the token throws OperationCanceledException on stop, which the catch
                // below records as Stopped rather than Error.
                Task.Delay(ms, cancellationToken).Wait(cancellationToken);
            });

            // Register is_running check
            script.Globals["is_running"] = new Func<bool>(() => !cancellationToken.IsCancellationRequested);

            // Blocks this worker thread until the chunk returns or cancellation throws out of the
            // debugger or sleep.
            script.DoString(runningScript.Code);

            // Script completed normally
            if (!cancellationToken.IsCancellationRequested)
            {
                runningScript.Status = AdHocScriptStatus.Completed;
                runningScript.StoppedAt = DateTime.UtcNow;
                _logger?.LogInformation("Ad-hoc script '{Id}' completed normally", runningScript.Id);
            }
        }
        catch (OperationCanceledException)
        {
            runningScript.Status = AdHocScriptStatus.Stopped;
            runningScript.StoppedAt = DateTime.UtcNow;
        }
        catch (SyntaxErrorException ex)
        {
            runningScript.Status = AdHocScriptStatus.Error;
            runningScript.Error = $"Syntax error: {ex.Message}";
            runningScript.StoppedAt = DateTime.UtcNow;
            _logger?.LogWarning("Ad-hoc script '{Id}' syntax error: {Error}", runningScript.Id, ex.Message);
        }
        catch (ScriptRuntimeException ex)
        {
            // MoonSharp may wrap a cancellation thrown from a callback or the debugger in a
            // runtime error; a cancelled token means this was a stop, not a script fault.
            if (cancellationToken.IsCancellationRequested)
            {
                runningScript.Status = AdHocScriptStatus.Stopped;
                runningScript.StoppedAt = DateTime.UtcNow;
                return;
            }

            runningScript.Status = AdHocScriptStatus.Error;
            runningScript.Error = $"Runtime error: {ex.DecoratedMessage ?? ex.Message}";
            runningScript.StoppedAt = DateTime.UtcNow;
            _logger?.LogWarning("Ad-hoc script '{Id}' runtime error: {Error}", runningScript.Id, ex.DecoratedMessage ?? ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                runningScript.Status = AdHocScriptStatus.Stopped;
                runningScript.StoppedAt = DateTime.UtcNow;
                return;
            }

            runningScript.Status = AdHocScriptStatus.Error;
            runningScript.Error = ex.Message;
            runningScript.StoppedAt = DateTime.UtcNow;
            _logger?.LogWarning(ex, "Ad-hoc script '{Id}' failed", runningScript.Id);
        }
    }

    /// <summary>
    /// Stops every tracked script but does not wait on their tasks; workers may still be finishing
    /// after Dispose returns.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Keys are copied first because Stop removes entries while iterating.
        foreach (var id in _scripts.Keys.ToList())
            Stop(id);
    }
}

/// <summary>
/// Status of an ad-hoc script.
/// </summary>
public enum AdHocScriptStatus
{
    Running,
    Completed,
    Stopped,
    Error,
}

/// <summary>
/// Represents a running (or recently completed) ad-hoc Lua script.
/// </summary>
public class RunningAdHocScript
{
    public required string Id { get; init; }
    public required string Code { get; init; }
    public int DurationMs { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? StoppedAt { get; set; }
    public AdHocScriptStatus Status { get; set; }
    public string? Error { get; set; }

    internal CancellationTokenSource? CancellationSource { get; set; }
    internal Task? ExecutionTask { get; set; }
    internal System.Threading.Timer? TimeoutTimer { get; set; }

    /// <summary>
    /// Keeps growing while StoppedAt is null, so a running script reports time since start up to
    /// now.
    /// </summary>
    public double ElapsedMs => (StoppedAt ?? DateTime.UtcNow).Subtract(StartedAt).TotalMilliseconds;
}

/// <summary>
/// Exception thrown when an ad-hoc script fails to compile.
/// </summary>
public class ScriptCompilationException : Exception
{
    public ScriptCompilationException(string message) : base(message) { }
}
