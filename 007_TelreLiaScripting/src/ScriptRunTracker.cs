using System.Collections.Concurrent;
using TelreLia.Core.Ai;

namespace TelreLia.Scripting;

/// <summary>
/// Identity of a script run, supplied by the engine's caller.
/// </summary>
public sealed class ScriptRunContext
{
  public string? ScriptId { get; init; }
  public string? ScriptName { get; init; }
  public ToolPolicy ToolPolicy { get; init; }
  public string? CallerId { get; init; }
  /// <summary>Origin label of the run; defaults to "unknown".</summary>
  public string Source { get; init; } = "unknown";
}

/// <summary>
/// One in-flight script run with its own stop handle. Handed to the engine so a
/// single script can be stopped without disturbing any others.
/// </summary>
public sealed class RunningScript
{
  public required string RunId { get; init; }
  public string? ScriptId { get; init; }
  public string? ScriptName { get; init; }
  public required string Source { get; init; }
  public DateTime StartedAtUtc { get; init; }
  internal CancellationTokenSource CancellationSource { get; init; } = null!;

  /// <summary>Cancellation token for the running script.</summary>
  public CancellationToken Token => CancellationSource.Token;

  /// <summary>
  /// Measured against the current clock, so the value keeps growing after the run has ended.
  /// </summary>
  public double ElapsedMs => (DateTime.UtcNow - StartedAtUtc).TotalMilliseconds;
}

/// <summary>
/// Tracks every concurrently running Lua script by run id, with a per-run stop
/// token.
/// </summary>
public sealed class ScriptRunTracker
{
  private readonly ConcurrentDictionary<string, RunningScript> _runs = new();

  /// <summary>Raised after the run is registered.</summary>
  public event Action<RunningScript>? RunStarted;

  /// <summary>Raised after the run is removed and its token disposed.</summary>
  public event Action<RunningScript>? RunEnded;

  /// <summary>
  /// Register a new running run under a fresh id. The run owns its cancellation
  /// source; pair with an End call (finally block) to release it.
  /// </summary>
  public RunningScript Begin(ScriptRunContext? context = null)
  {
    // A null context yields a run with no script identity and Source "unknown".
    var ctx = context ?? new ScriptRunContext();
    var run = new RunningScript
    {
      RunId = Guid.NewGuid().ToString("N"),
      ScriptId = ctx.ScriptId,
      ScriptName = ctx.ScriptName,
      Source = string.IsNullOrWhiteSpace(ctx.Source) ? "unknown" : ctx.Source,
      StartedAtUtc = DateTime.UtcNow,
      CancellationSource = new CancellationTokenSource()
    };
    // Registration happens before RunStarted fires, so a handler can already Stop or End this run
    // by id.
    _runs[run.RunId] = run;
    RunStarted?.Invoke(run);
    return run;
  }

  /// <summary>Remove a run and release its cancellation token. No-op for unknown ids.</summary>
  public void End(string runId)
  {
    // TryRemove makes End idempotent: a second call for the same id returns here, so the source is
    // disposed and RunEnded raised at most once.
    if (!_runs.TryRemove(runId, out var run)) return;
    try { run.CancellationSource.Dispose(); }
    catch (ObjectDisposedException) { /* already disposed during cancellation race */ }
    RunEnded?.Invoke(run);
  }

  /// <summary>Signal a run to stop. Returns true if the run was known and now cancelled.</summary>
  public bool Stop(string runId)
  {
    // Stop leaves the run registered; only End removes it, so a stopped run still appears in
    // GetRunning until its owner calls End.
    if (!_runs.TryGetValue(runId, out var run)) return false;
    try { run.CancellationSource.Cancel(); } catch (ObjectDisposedException) { }
    return true;
  }

  /// <summary>
  /// Signal every known run to stop. Runs whose token was already disposed are
  /// skipped. Returns the count cancelled.
  /// </summary>
  public int StopAll()
  {
    int n = 0;
    // Enumerating a ConcurrentDictionary tolerates concurrent Begin and End; a run added or
    // removed mid-loop may or may not be counted.
    foreach (var r in _runs.Values)
    {
      try { r.CancellationSource.Cancel(); n++; }
      catch (ObjectDisposedException) { }
    }
    return n;
  }

  /// <summary>
  /// Newest first, as a snapshot copy, so callers can iterate while runs start and end.
  /// </summary>
  public IReadOnlyList<RunningScript> GetRunning()
    => _runs.Values.OrderByDescending(r => r.StartedAtUtc).ToList();
}
