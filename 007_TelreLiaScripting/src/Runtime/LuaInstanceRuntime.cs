using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// The confinement boundary. Owns one <see cref="Script"/> and a
/// dispatch loop that is the <b>only</b> place the interpreter runs — so the
/// single-threaded contract holds by construction, no matter what threads the
/// core calls in from.
/// </summary>
public sealed class LuaInstanceRuntime : IAsyncDisposable
{
    private readonly LuaRuntimeOptions _options;
    private readonly ILogger<LuaInstanceRuntime>? _logger;
    private readonly Channel<WorkItem> _channel;
    private readonly CancellationTokenSource _shutdownCts = new();

    private LuaInstanceDescriptor _descriptor = null!;
    private Script _script = null!;
    private Table? _moduleTable;
    private LuaTimerService _timers = null!;
    private LuaSocketRegistry _sockets = null!;
    private Task? _loopTask;
    private Task? _heartbeatTask;

    private int _phase; // LifecyclePhase
    private int _faultRaised;
    private int _queueHighWaterMark;
    private long _totalItems;
    private long _queueOverflows;
    private long _watchdogAborts;
    private long _faults;
    private long _maxItemTicks;
    private long _totalItemTicks;
    private long _executingSinceTicks; // 0 while idle; read by the heartbeat task
    private int _activeHttpRequests; // cap on in-flight requests
    private long _receiveBytesDropped;

    // plugin.emit token bucket — loop-thread only, no
    // synchronisation needed. Tokens refill against a monotonic millisecond
    // count; emits beyond the available tokens are dropped and counted.
    private long _emitsDropped;
    private double _emitTokens;
    private long _emitRefilledAt;
    private long _emitWarnedAt;
    private long _emitsDroppedSinceWarn;

    /// <summary>
    /// The deadline of the item currently executing, taken from the item when
    /// the loop picks it up. Only ever read and written on the loop thread.
    /// </summary>
    private TimeSpan _currentDeadline;

    /// <summary>
    /// The <see cref="Environment.TickCount64"/> millisecond count by which the
    /// coroutine currently driven by the watchdog must finish. Moved later by
    /// <see cref="CreditDeadline"/>. Only used on the loop thread.
    /// </summary>
    private long _watchdogDeadlineAt;

    public LuaInstanceRuntime(LuaRuntimeOptions? options = null, ILogger<LuaInstanceRuntime>? logger = null)
    {
        _options = options ?? LuaRuntimeOptions.Default;
        _logger = logger;
        // Bounded capacity caps the backlog of work. What happens when the queue is full is
        // decided in EnqueueAsync, not by FullMode.
        _channel = Channel.CreateBounded<WorkItem>(new BoundedChannelOptions(_options.QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait, // control/lifecycle items are never dropped
            SingleReader = false,                   // the loop task and the watchdog-abort handoff both read
            SingleWriter = false,
        });
    }

    public event EventHandler<RuntimeFaultedEventArgs>? Faulted;

    public RuntimeStats Stats
    {
        get
        {
            // Each counter is read on its own, so the snapshot is not atomic across fields.
            // TotalItems and the average may reflect slightly different moments.
            var items = Interlocked.Read(ref _totalItems);
            return new RuntimeStats(
                QueueDepth: _channel.Reader.CanCount ? _channel.Reader.Count : 0,
                QueueHighWaterMark: Volatile.Read(ref _queueHighWaterMark),
                TotalItemsProcessed: items,
                QueueOverflows: Interlocked.Read(ref _queueOverflows),
                WatchdogAborts: Interlocked.Read(ref _watchdogAborts),
                Faults: Interlocked.Read(ref _faults),
                MaxItemDuration: TimeSpan.FromTicks(Interlocked.Read(ref _maxItemTicks)),
                AverageItemDuration: items == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(Interlocked.Read(ref _totalItemTicks) / items),
                ActiveTimers: _timers?.ActiveCount ?? 0,
                OpenSockets: _sockets?.Count ?? 0,
                OpenListeners: _sockets?.ListenerCount ?? 0,
                ActiveHttpRequests: Volatile.Read(ref _activeHttpRequests),
                ReceiveBytesDropped: Interlocked.Read(ref _receiveBytesDropped),
                EmitsDropped: Interlocked.Read(ref _emitsDropped));
        }
    }

    /// <summary>Loads the instance and brings it to Running. Boot failure faults and throws.</summary>
    public async Task StartAsync(LuaInstanceDescriptor descriptor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (Interlocked.CompareExchange(ref _phase, (int)LifecyclePhase.Starting, (int)LifecyclePhase.Created) != (int)LifecyclePhase.Created)
        {
            throw new InvalidOperationException("StartAsync may only be called once");
        }

        _descriptor = descriptor;
        _timers = new LuaTimerService(
            cb => PostClosure("timer", cb),
            _options,
            LogInstanceWarning);
        _sockets = new LuaSocketRegistry(_options);
        // The bucket starts full, so an instance may emit a full burst immediately after boot.
        _emitTokens = _options.EmitBurst;
        _emitRefilledAt = Environment.TickCount64;

        // The loop must be running before boot is queued; otherwise the boot completion would
        // never be set.
        _loopTask = Task.Run(RunLoopAsync, CancellationToken.None);
        _heartbeatTask = Task.Run(RunHeartbeatAsync, CancellationToken.None);

        var boot = new WorkItem
        {
            Name = "boot",
            Deadline = _options.ConnectDeadline,
            FaultOnError = true,
            Completion = NewCompletion(),
            Execute = rt => { rt.Boot(); return DynValue.Nil; },
        };
        // ct only abandons the wait. The boot item keeps running on the loop under its own
        // deadline.
        await EnqueueAsync(boot).WaitAsync(ct).ConfigureAwait(false);
        // Compare-exchange, so a StopAsync or Fault that happened during boot is not overwritten
        // with Running.
        Interlocked.CompareExchange(ref _phase, (int)LifecyclePhase.Running, (int)LifecyclePhase.Starting);
    }

    /// <summary>Calls <c>connect</c>/<c>tick</c>/<c>disconnect</c>. A failure is re-thrown;
    /// a failing <c>init</c> or <c>connect</c> also faults the instance.</summary>
    public Task<DynValue> InvokeAsync(string function, object?[]? args, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(function);
        var item = new WorkItem
        {
            Name = function,
            Deadline = function == "connect" ? _options.ConnectDeadline : _options.HandlerDeadline,
            FaultOnError = function is "init" or "connect",
            Completion = NewCompletion(),
            Execute = rt =>
            {
                // A missing required function is an error. The optional variant below returns Nil
                // instead.
                var fn = rt.FindFunction(function) ?? throw new LuaRuntimeException($"'{function}' is not defined by the instance");
                return rt.ExecuteWithWatchdog(fn, args, rt.CurrentDeadline, function);
            },
        };
        return EnqueueAsync(item).WaitAsync(ct);
    }

    /// <summary>Calls an optional lifecycle hook — a no-op if the script does not define it.</summary>
    public Task<DynValue> InvokeOptionalAsync(string function, object?[]? args, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(function);
        var item = new WorkItem
        {
            Name = function,
            Deadline = _options.HandlerDeadline,
            Completion = NewCompletion(),
            Execute = rt =>
            {
                var fn = rt.FindFunction(function);
                return fn is null ? DynValue.Nil : rt.ExecuteWithWatchdog(fn, args, rt.CurrentDeadline, function);
            },
        };
        return EnqueueAsync(item).WaitAsync(ct);
    }

    /// <summary>Marshals a host callback (from an untrusted reader thread) onto the loop. Droppable under load — an HTTP response during shutdown has no audience.</summary>
    public Task PostCallbackAsync(Closure callback, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var item = new WorkItem
        {
            Name = "callback",
            Deadline = _options.HandlerDeadline,
            Droppable = true,
            Completion = NewCompletion(),
            Execute = rt => rt.CallClosure(callback, args),
        };
        return EnqueueAsync(item);
    }

    /// <summary>
    /// Calls the instance's <c>disconnect</c> best-effort, closes sockets, stops timers,
    /// and ends the loop. Idempotent; safe to call even if StartAsync failed.
    /// </summary>
    public async Task StopAsync(TimeSpan gracePeriod)
    {
        // Exchange, not compare-exchange: any earlier phase, including Faulted, is moved to
        // ShutdownRequested. Only the first caller performs the teardown below.
        var previous = Interlocked.Exchange(ref _phase, (int)LifecyclePhase.ShutdownRequested);
        if (previous is (int)LifecyclePhase.ShutdownRequested or (int)LifecyclePhase.Stopped)
        {
            // A repeat call only waits for the loop and drains leftovers, so concurrent or
            // repeated stops all return after the loop has ended.
            await AwaitLoopExitAsync().ConfigureAwait(false);
            return;
        }

        _timers?.CancelAll();
        _sockets?.CloseAll();

        // disconnect is only sent to an instance that reached Running. A Created, Starting or
        // Faulted instance skips straight to teardown.
        if (previous == (int)LifecyclePhase.Running && _script is not null)
        {
            var disconnect = new WorkItem
            {
                Name = "disconnect",
                Deadline = gracePeriod > TimeSpan.Zero ? gracePeriod : _options.HandlerDeadline,
                AllowWhenStopping = true,
                Completion = NewCompletion(),
                Execute = rt =>
                {
                    var fn = rt.FindFunction("disconnect");
                    return fn is null ? DynValue.Nil : rt.ExecuteWithWatchdog(fn, [], rt.CurrentDeadline, "disconnect");
                },
            };
            try
            {
                // The outer wait is one second longer than the grace period, so the item's own
                // watchdog normally fires first and reports a clearer error.
                await EnqueueAsync(disconnect).WaitAsync(gracePeriod + TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("[{Instance}] disconnect during stop failed: {Message}", _descriptor?.InstanceId, ex.Message);
            }
        }

        // Complete the writer before cancelling, so the loop drains and exits while the heartbeat
        // stops.
        _channel.Writer.TryComplete();
        _shutdownCts.Cancel();
        await AwaitLoopExitAsync().ConfigureAwait(false);
        // Compare-exchange, so a Fault that landed during the stop leaves Faulted in place.
        Interlocked.CompareExchange(ref _phase, (int)LifecyclePhase.Stopped, (int)LifecyclePhase.ShutdownRequested);
        // Dropping the interpreter reference after the loop has exited means no new work can reach
        // it.
        _script = null!;
        _moduleTable = null;
    }

    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch { /* best effort */ }
        // The token source is disposed only after StopAsync has stopped using it, even if
        // StopAsync threw.
        _shutdownCts.Dispose();
    }

    // ── internals exposed to the API classes ────────────────────────

    internal LuaRuntimeOptions Options => _options;
    internal IHostBindings HostBindings => _descriptor.Bindings;
    internal LuaSocketRegistry SocketRegistry => _sockets;
    internal Script ScriptRef => _script;
    internal bool IsStoppingOrDead => Volatile.Read(ref _phase) >= (int)LifecyclePhase.ShutdownRequested;

    /// <summary>Marshals a host action onto the loop. Droppable under load.</summary>
    internal void PostAction(string name, Action onLoop)
    {
        var item = new WorkItem
        {
            Name = name,
            Deadline = _options.HandlerDeadline,
            Droppable = true,
            Execute = _ => { onLoop(); return DynValue.Nil; },
        };
        // Fire-and-forget. Only the stopping case is absorbed here. Droppable items never raise
        // the saturation error; they evict older droppable work or are dropped instead.
        try { EnqueueAsync(item); }
        catch (LuaRuntimeException) { /* runtime is stopping */ }
    }

    internal void PostClosure(string name, Closure callback, params object?[] args)
    {
        var item = new WorkItem
        {
            Name = name,
            Deadline = _options.HandlerDeadline,
            Droppable = true,
            Execute = rt => rt.CallClosure(callback, args),
        };
        try { EnqueueAsync(item); }
        catch (LuaRuntimeException) { /* runtime is stopping */ }
    }

    internal DynValue CallClosure(Closure callback, object?[]? args) =>
        ExecuteWithWatchdog(DynValue.NewClosure(callback), args, CurrentDeadline, "callback");

    /// <summary>
    /// Continuations run off the loop thread, so an awaiting caller cannot run its own code inside
    /// the dispatch loop.
    /// </summary>
    private static TaskCompletionSource<DynValue> NewCompletion() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The per-item deadline in force. Only valid on the loop thread.</summary>
    private TimeSpan CurrentDeadline => _currentDeadline;

    /// <summary>
    /// Adds to the current item's watchdog deadline. This is how a coroutine that
    /// is waiting on the host — an HTTP request in flight — pays for time it was
    /// not executing for, since that wait still consumes the item
    /// and delays everything queued behind it.
    /// </summary>
    internal void CreditDeadline(long milliseconds)
    {
        // A plain add with no synchronisation. It only has an effect while ExecuteWithWatchdog is
        // driving a coroutine on the loop thread.
        _watchdogDeadlineAt += milliseconds;
    }

    private Task<DynValue> EnqueueAsync(WorkItem item)
    {
        // The loop no longer exists once the channel writer has been completed,
        // so write() would hang (WaitAsync blocks until the reader reads) and
        // TryWrite would return false and then THROW below. Either way the
        // caller's completion source is never completed. Route a stopping runtime
        // to the caller explicitly. Lifecycle control is exempt so StopAsync's own
        // disconnect is not refused.
        var phase = Volatile.Read(ref _phase);
        // Items marked AllowWhenStopping pass this check, so StopAsync can still queue its
        // disconnect after the phase has changed.
        if (phase >= (int)LifecyclePhase.ShutdownRequested && !item.AllowWhenStopping)
        {
            throw new LuaRuntimeException("the runtime is stopped");
        }
        if (phase == (int)LifecyclePhase.Created)
        {
            throw new InvalidOperationException("StartAsync has not been called");
        }

        // TryWrite never waits, so BoundedChannelFullMode.Wait has no effect on this path. A full
        // queue always lands in the overflow branch.
        if (!_channel.Writer.TryWrite(item))
        {
            Interlocked.Increment(ref _queueOverflows);
            // Non-droppable items are refused outright, not allowed to evict queued work.
            if (!item.Droppable)
            {
                var message = $"work queue saturated ({_options.QueueCapacity} items); '{item.Name}' rejected";
                WarnSaturation(message);
                throw new LuaQueueSaturatedException(message);
            }

            // Drop the oldest queued item if it is droppable and try again. A
            // dropped item frees a slot, so this cannot loop forever.
            var dropped = 0;
            // Drop-oldest admission. Each successful TryRead frees a slot. If the read finds
            // nothing, the loop spins until a slot opens or the runtime is seen as stopped.
            while (!_channel.Writer.TryWrite(item))
            {
                // Control and lifecycle items are never evicted; the incoming droppable item is
                // dropped instead.
                if (_channel.Reader.TryPeek(out var head) && !head.Droppable)
                {
                    var message = $"work queue saturated ({_options.QueueCapacity} items); '{item.Name}' dropped";
                    WarnSaturation(message);
                    item.Completion?.TrySetException(new LuaQueueSaturatedException(message));
                    return item.Completion?.Task ?? Task.FromResult(DynValue.Nil);
                }
                if (_channel.Reader.TryRead(out var victim))
                {
                    dropped++;
                    // A dropped item's caller gets a saturation error, not silence. Items without
                    // a completion source are discarded unnoticed.
                    victim.Completion?.TrySetException(new LuaQueueSaturatedException(
                        $"work queue saturated; '{victim.Name}' was dropped to admit newer work"));
                    continue;
                }
                if (Volatile.Read(ref _phase) >= (int)LifecyclePhase.Stopped || _channel.Reader.Completion.IsCompleted)
                {
                    throw new LuaRuntimeException("the runtime is stopped");
                }
            }
            WarnSaturation($"work queue saturated ({_options.QueueCapacity} items); dropped {dropped} oldest item(s)");
        }

        // Record the high-water mark. Reading the count is a racy snapshot under
        // concurrent producers, but the mark only ever moves up, so a low sample
        // just means another producer set it higher. Loop it, because a sample
        // that LOSES could be the highest one there is.
        if (_channel.Reader.CanCount)
        {
            var depth = _channel.Reader.Count;
            int mark;
            // Compare-and-swap loop. It stops once the stored mark is at or above this sample, so
            // the mark never decreases.
            while (depth > (mark = Volatile.Read(ref _queueHighWaterMark)))
            {
                Interlocked.CompareExchange(ref _queueHighWaterMark, depth, mark);
            }
        }
        // Fire-and-forget items have no completion source and get an already-completed Nil task.
        return item.Completion?.Task ?? Task.FromResult(DynValue.Nil);
    }

    private void WarnSaturation(string message)
    {
        _logger?.LogWarning("[{Instance}] {Message}", _descriptor?.InstanceId, message);
        try { _descriptor?.Bindings.Log(LuaLogLevel.Warning, message); }
        catch { }
    }

    /// <summary>Warning sink handed to the runtime's services (timer errors and the like).</summary>
    internal void LogInstanceWarning(string message) => WarnSaturation(message);

    internal void AddReceiveBytesDropped(long bytes) => Interlocked.Add(ref _receiveBytesDropped, bytes);

    /// <summary>
    /// Consumes one <c>plugin.emit</c> token. Loop-thread
    /// only. An exhausted bucket drops the emit, counts it, and rate-limits a
    /// warning so a sustained flood produces one log line per interval —
    /// <i>also</i> a floodable sink — not one line per dropped event.
    /// </summary>
    internal bool TryConsumeEmitToken()
    {
        var now = Environment.TickCount64;
        var elapsedMs = now - _emitRefilledAt;
        // Calls within the same millisecond add nothing and leave the refill time unchanged, so no
        // elapsed time is lost.
        if (elapsedMs > 0)
        {
            // Refill in proportion to elapsed time, capped at the burst size. For example, with a
            // burst of 20 and 10/s sustained, 300 ms adds 3 tokens, and an idle minute just
            // refills to 20.
            _emitTokens = Math.Min(_options.EmitBurst,
                _emitTokens + (elapsedMs / 1000.0) * _options.EmitSustainedPerSecond);
            _emitRefilledAt = now;
        }

        if (_emitTokens >= 1.0)
        {
            _emitTokens -= 1.0;
            return true;
        }

        Interlocked.Increment(ref _emitsDropped);
        _emitsDroppedSinceWarn++;
        // _emitWarnedAt starts at zero, so the first drop warns as soon as the tick count exceeds
        // one interval. After that, at most one warning is logged per interval, with the count of
        // drops since the last one.
        if (now - _emitWarnedAt >= _options.EmitWarnInterval.TotalMilliseconds)
        {
            _emitWarnedAt = now;
            WarnSaturation(
                $"plugin.emit rate limit exceeded ({_options.EmitSustainedPerSecond:0}/s sustained, " +
                $"burst {_options.EmitBurst}); dropped {_emitsDroppedSinceWarn} event(s)");
            _emitsDroppedSinceWarn = 0;
        }
        return false;
    }

    /// <summary>
    /// Raises the gauge, refusing at the cap. Interlocked
    /// because the decrement lands on the socket reader thread, not the loop —
    /// <c>RequestDropped</c> can fire concurrently with a loop-side increment,
    /// and a lost update here is a permanently wedged instance.
    /// </summary>
    internal void BeginHttpRequest()
    {
        int current;
        do
        {
            current = Volatile.Read(ref _activeHttpRequests);
            // The cap is checked inside the compare-and-swap loop, so a concurrent decrement or
            // increment forces a re-check instead of overshooting the cap.
            if (current >= _options.MaxConcurrentHttpRequests)
            {
                throw new ScriptRuntimeException(
                    $"plugin.http: MaxConcurrentHttpRequests ({_options.MaxConcurrentHttpRequests}) " +
                    "already in flight — wait for a callback before issuing more requests");
            }
        } while (Interlocked.CompareExchange(ref _activeHttpRequests, current + 1, current) != current);
    }

    /// <summary>
    /// Called from the request's callback. Every terminal outcome passes through
    /// <see cref="PostCallbackAsync"/>, so counting there releases on all paths.
    /// </summary>
    internal void EndHttpRequest() => Interlocked.Decrement(ref _activeHttpRequests);

    // ── the loop ────────────────────────────────────────────────────

    private async Task RunLoopAsync()
    {
        try
        {
            await foreach (var item in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                var phase = Volatile.Read(ref _phase);
                // && binds tighter than ||. A Faulted runtime therefore rejects every item, while
                // a stopping runtime still runs items marked AllowWhenStopping, such as the
                // stop-time disconnect.
                if (phase == (int)LifecyclePhase.Faulted || phase >= (int)LifecyclePhase.ShutdownRequested && !item.AllowWhenStopping)
                {
                    item.Completion?.TrySetException(new LuaRuntimeException("the runtime is stopped"));
                    continue;
                }

                // Stamped before Execute and cleared in finally. The heartbeat treats any nonzero
                // value as "busy since", so zero must never be a real timestamp during execution.
                Volatile.Write(ref _executingSinceTicks, Environment.TickCount64);
                var started = Stopwatch.GetTimestamp();
                // Set before Execute because ExecuteWithWatchdog and CallClosure read the deadline
                // through CurrentDeadline.
                _currentDeadline = item.Deadline;
                try
                {
                    var result = item.Execute(this);
                    item.Completion?.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    // Interpreter errors are rewrapped with their decorated message, which
                    // includes the script position. A LuaRuntimeException passes through
                    // unchanged.
                    var wrapped = WrapError(item.Name, ex);
                    if (item.FaultOnError)
                    {
                        Fault($"'{item.Name}' failed: {wrapped.Message}",
                            (ex as InterpreterException)?.DecoratedMessage);
                        item.Completion?.TrySetException(wrapped);
                    }
                    else
                    {
                        item.Completion?.TrySetException(wrapped);
                        _logger?.LogDebug("[{Instance}] '{Item}' failed: {Message}", _descriptor?.InstanceId, item.Name, wrapped.Message);
                        // Binding log failures are swallowed; a throwing sink must not end the
                        // dispatch loop.
                        try { _descriptor?.Bindings.Log(LuaLogLevel.Warning, $"'{item.Name}' failed: {wrapped.Message}"); }
                        catch { } // never let logging take the loop down
                    }
                }
                finally
                {
                    Volatile.Write(ref _executingSinceTicks, 0);
                    var elapsed = Stopwatch.GetElapsedTime(started).Ticks;
                    Interlocked.Increment(ref _totalItems);
                    Interlocked.Add(ref _totalItemTicks, elapsed);
                    long max;
                    // Compare-and-swap loop, so a concurrent update can only raise the maximum.
                    // The loop ends once the stored value is at least this elapsed time.
                    while (elapsed > (max = Interlocked.Read(ref _maxItemTicks)))
                    {
                        Interlocked.CompareExchange(ref _maxItemTicks, elapsed, max);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Reaching this means the loop itself died, not just an item. Every later item is then
            // rejected.
            Fault("dispatch loop crashed", ex.ToString());
        }
    }

    /// <summary>Heartbeat watchdog: detects a stall that the
    /// cooperative deadline cannot see because it is inside a non-yielding call.</summary>
    private async Task RunHeartbeatAsync()
    {
        // The poll interval is a quarter of the heartbeat deadline, clamped to 25–1000 ms. For
        // example, a 2 s deadline polls every 500 ms, a 60 s deadline every 1000 ms, and a 40 ms
        // deadline every 25 ms.
        var interval = TimeSpan.FromMilliseconds(Math.Clamp(_options.HeartbeatDeadline.TotalMilliseconds / 4, 25, 1000));
        try
        {
            while (!_shutdownCts.IsCancellationRequested)
            {
                await Task.Delay(interval, _shutdownCts.Token).ConfigureAwait(false);
                var since = Volatile.Read(ref _executingSinceTicks);
                // A stall is detected up to one interval after it passes the deadline. Returning
                // stops the heartbeat, since Fault has already torn the instance down.
                if (since != 0 && Environment.TickCount64 - since > _options.HeartbeatDeadline.TotalMilliseconds)
                {
                    Fault(
                        $"dispatch loop stalled for over {_options.HeartbeatDeadline.TotalSeconds:0} s " +
                        "inside a non-yielding call; tearing down", null);
                    return;
                }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
    }

    private void Fault(string reason, string? traceback)
    {
        Interlocked.Increment(ref _faults);
        Volatile.Write(ref _phase, (int)LifecyclePhase.Faulted);
        _timers?.CancelAll();
        _sockets?.CloseAll();
        // Completing the writer ends ReadAllAsync once the queue drains, so the loop exits. Items
        // still queued are rejected because the phase is now Faulted.
        _channel.Writer.TryComplete();

        // Teardown above runs on every call, but logging and the Faulted event fire only for the
        // first fault.
        if (Interlocked.Exchange(ref _faultRaised, 1) != 0) return;
        _logger?.LogError("[{Instance}] runtime faulted: {Reason}", _descriptor?.InstanceId, reason);
        try { _descriptor?.Bindings.Log(LuaLogLevel.Error, $"runtime faulted: {reason}"); }
        catch { }
        try { Faulted?.Invoke(this, new RuntimeFaultedEventArgs { Reason = reason, Traceback = traceback }); }
        catch (Exception ex) { _logger?.LogError(ex, "[{Instance}] Faulted handler threw", _descriptor?.InstanceId); }
    }

    private async Task AwaitLoopExitAsync()
    {
        if (_loopTask is null) return;
        // Waits at most the heartbeat deadline. A loop stuck in a non-yielding call is abandoned
        // rather than awaited forever.
        await Task.WhenAny(_loopTask, Task.Delay(_options.HeartbeatDeadline)).ConfigureAwait(false);
        // Anything still queued must not hang forever.
        while (_channel.Reader.TryRead(out var leftover))
        {
            leftover.Completion?.TrySetException(new LuaRuntimeException("the runtime is stopped"));
        }
    }

    private static LuaRuntimeException WrapError(string itemName, Exception ex) => ex switch
    {
        LuaRuntimeException lre => lre,
        InterpreterException ie => new LuaRuntimeException(ie.DecoratedMessage ?? ie.Message, ie),
        _ => new LuaRuntimeException(ex.Message, ex),
    };

    private void Boot()
    {
        var d = _descriptor;
        // Lua starts with the soft-sandbox module preset, and the patches below are applied on top
        // of it.
        var script = new Script(CoreModules.Preset_SoftSandbox);
        _script = script;
        LuaSandboxPatches.Apply(script);
        // Installed before anything a plugin file does can reach `require`, so
        // they cannot capture an unjailed copy — and before the entry chunk runs,
        // because the entry is the very chunk the resolver normally serves.
        LuaRequire.Install(script, d.PackageRoot);

        // The plugin API is installed before the entry chunk runs, so top-level code in the entry
        // file can use it.
        script.Globals["plugin"] = LuaPluginApi.Build(this, script, d, _timers, _sockets);
        if (d.Interactive)
            script.Globals["interactive"] = LuaInteractiveApi.Build(script, d);

        // Resolve through the jail rather than reading the path directly: the
        // entry file is configuration, so an absolute path or a traversal must
        // be rejected here by the SAME policy that governs every require.
        var entryFile = JailedScriptResolver.ResolveEntry(d.PackageRoot, d.EntryFile);
        var source = File.ReadAllText(entryFile);
        var chunk = script.LoadString(source, null, d.EntryFile);
        // The entry chunk runs under the connect deadline, using the same watchdog as every
        // handler.
        var result = ExecuteWithWatchdog(chunk, [], _options.ConnectDeadline, "entry chunk");
        // A module-style entry returns a table. Any other return value is ignored, and functions
        // are then looked up as globals only.
        if (result.Type == DataType.Table)
        {
            _moduleTable = result.Table;
        }
    }

    /// <summary>Instance functions live either as top-level globals or as fields of
    /// module-style returned table — accept both.</summary>
    private DynValue? FindFunction(string name)
    {
        var fromModule = _moduleTable?.Get(name);
        // The returned module table takes precedence over a global of the same name.
        if (fromModule is not null && fromModule.Type is DataType.Function or DataType.ClrFunction)
        {
            return fromModule;
        }
        var fromGlobal = _script.Globals.Get(name);
        return fromGlobal is not null && fromGlobal.Type is DataType.Function or DataType.ClrFunction
            ? fromGlobal
            : null;
    }

    /// <summary>
    /// Executes a Lua function. <see cref="Script.Call(DynValue, DynValue[])"/>
    /// cannot be interrupted, so a Lua function is driven as a coroutine with an
    /// auto-yield budget — the only place a runaway handler can be forced back
    /// under the dispatcher's control.
    /// </summary>
    private DynValue ExecuteWithWatchdog(DynValue fn, object?[]? args, TimeSpan deadline, string name)
    {
        var script = _script;
        var argValues = (args ?? []).Select(a => LuaMarshal.ToDynValue(script, a)).ToArray();

        if (fn.Type == DataType.ClrFunction)
        {
            // Script.Call cannot be interrupted, so a CLR function runs to completion with no
            // deadline check.
            return script.Call(fn, argValues); // a CLR function: nothing to watch
        }

        var coroutine = script.CreateCoroutine(fn).Coroutine;
        // After this many VM instructions MoonSharp force-suspends the coroutine. That hands
        // control back to the loop below so it can check the deadline, even if the script never
        // yields on its own.
        coroutine.AutoYieldCounter = _options.AutoYieldInstructionBudget;
        // The clock starts when execution starts, not when the item was queued. CreditDeadline may
        // move this later while the coroutine is still running.
        _watchdogDeadlineAt = Environment.TickCount64 + (long)deadline.TotalMilliseconds;

        var result = coroutine.Resume(argValues);
        // Keep resuming until the coroutine finishes or errors. The deadline is only checked
        // between forced yields, so a single CLR call that never returns is not caught here; the
        // heartbeat task has to catch it.
        while (coroutine.State is CoroutineState.Suspended or CoroutineState.ForceSuspended)
        {
            // Environment.TickCount64 is monotonic, so changes to the wall clock cannot trigger or
            // delay an abort.
            if (Environment.TickCount64 >= _watchdogDeadlineAt)
            {
                Interlocked.Increment(ref _watchdogAborts);
                throw new LuaWatchdogTimeoutException(
                    $"'{name}' exceeded its {deadline.TotalMilliseconds:0} ms deadline and was aborted");
            }
            result = coroutine.Resume();
        }
        return result;
    }

    private sealed class WorkItem
    {
        public required string Name { get; init; }
        public required Func<LuaInstanceRuntime, DynValue> Execute { get; init; }

        /// <summary>
        /// Deadlines are <i>per item</i>.
        /// </summary>
        public required TimeSpan Deadline { get; init; }

        public TaskCompletionSource<DynValue>? Completion { get; init; }
        public bool FaultOnError { get; init; }

        /// <summary>
        /// Safe to drop when the queue is full. Control and lifecycle items must
        /// never be — a dropped <c>connect</c> or <c>disconnect</c>
        /// is an instance that silently stops behaving correctly.
        /// </summary>
        public bool Droppable { get; init; }

        public bool AllowWhenStopping { get; init; }
    }
}
