/*
 * Runs Lua timers for one instance. Start checks the stopped flag and the active-timer cap, clamps
 * the interval, stores a handle under a fresh id and launches RunAsync without awaiting it.
 * RunAsync waits on a Task.Delay or PeriodicTimer tied to the handle's token and passes each
 * expiry to the post delegate. The callback then runs wherever that delegate sends it. Every exit
 * from RunAsync removes the handle from the shared dictionary, and cancelling a handle or calling
 * CancelAll ends the wait through that token.
 */
using System.Collections.Concurrent;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Backs plugin.timer.after/every for one instance.
///
/// The timer task runs on the thread pool and does nothing but
/// <see cref="PeriodicTimer"/> waits — the callback never runs there. Every
/// expiry posts the callback through the instance's scheduling channel, so
/// expensive script work stays off the timer thread. CancelAll stops every
/// timer and refuses new ones.
/// </summary>
internal sealed class LuaTimerService
{
    private readonly Action<Closure> _post;
    private readonly ConcurrentDictionary<long, LuaTimerHandle> _timers = new();
    private readonly LuaRuntimeOptions _options;
    private readonly Action<string>? _warn;
    private long _nextId;
    private volatile bool _stopped;
    private bool _warnedClamp;

    public LuaTimerService(Action<Closure> post, LuaRuntimeOptions? options = null,
        Action<string>? warn = null)
    {
        _post = post;
        _options = options ?? LuaRuntimeOptions.Default;
        _warn = warn;
    }

    /// <summary>Number of timers currently active.</summary>
    public int ActiveCount => _timers.Count;

    public LuaTimerHandle After(int milliseconds, Closure callback)
        => Start(milliseconds, callback, repeating: false);

    public LuaTimerHandle Every(int milliseconds, Closure callback)
        => Start(milliseconds, callback, repeating: true);

    private LuaTimerHandle Start(int milliseconds, Closure callback, bool repeating)
    {
        if (_stopped)
            throw new ScriptRuntimeException("plugin.timer: the runtime is stopping");
        // The count includes one-shot timers that have not fired yet; they leave the dictionary
        // only when they fire or are cancelled.
        if (_timers.Count >= _options.MaxActiveTimers)
        {
            throw new ScriptRuntimeException(
                $"plugin.timer: MaxActiveTimers ({_options.MaxActiveTimers}) already active " +
                "— cancel unused timers before creating more");
        }
        // Repeating intervals are raised to MinTimerIntervalMs and one-shot delays to at least 1
        // ms. With a floor of 50, every(10) ticks at 50 ms while after(0) waits 1 ms.
        int interval = repeating
            ? Math.Max(_options.MinTimerIntervalMs, milliseconds)
            : Math.Max(1, milliseconds);
        if (repeating && interval != milliseconds && !_warnedClamp)
        {
            // The flag is never reset, so only the first clamp on this service logs a warning.
            _warnedClamp = true;
            _warn?.Invoke(
                $"plugin.timer.every: interval {milliseconds} ms clamped to the " +
                $"MinTimerIntervalMs floor ({_options.MinTimerIntervalMs} ms)");
        }
        // Interlocked.Increment keeps ids unique across concurrent Start calls; the first id is 1.
        long id = Interlocked.Increment(ref _nextId);
        var handle = new LuaTimerHandle(id, this);
        _timers[id] = handle;
        _ = RunAsync(handle, interval, callback, repeating);
        return handle;
    }

    private async Task RunAsync(LuaTimerHandle handle, int milliseconds, Closure callback,
        bool repeating)
    {
        try
        {
            if (repeating)
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(milliseconds));
                // Cancelling the handle's token makes this wait throw OperationCanceledException,
                // which is caught below.
                while (await timer.WaitForNextTickAsync(handle.Token).ConfigureAwait(false))
                    _post(callback);
            }
            else
            {
                await Task.Delay(milliseconds, handle.Token).ConfigureAwait(false);
                _post(callback);
            }
        }
        catch (OperationCanceledException)
        {
            // cancel() or cancel_all — the expected way out.
        }
        finally
        {
            // Runs on every exit, including cancellation, so the slot counted against
            // MaxActiveTimers is freed.
            Remove(handle.Id);
        }
    }

    internal void Remove(long id) => _timers.TryRemove(id, out _);

    public void CancelAll()
    {
        // Set before cancelling so that Start rejects new timers while the existing ones are torn
        // down.
        _stopped = true;
        foreach (var handle in _timers.Values)
            handle.Cancel();
        _timers.Clear();
    }
}

/// <summary>The <c>timer</c> object handed to Lua.</summary>
internal sealed class LuaTimerHandle
{
    private readonly LuaTimerService _owner;
    private readonly CancellationTokenSource _cts = new();

    public LuaTimerHandle(long id, LuaTimerService owner)
    {
        Id = id;
        _owner = owner;
    }

    public long Id { get; }

    public CancellationToken Token => _cts.Token;

    public void Cancel()
    {
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { /* cancel_all raced cancel() */ }
        // Removing here frees the slot at once. The later Remove from RunAsync's finally finds no
        // entry, and TryRemove just returns false.
        _owner.Remove(Id);
    }
}
