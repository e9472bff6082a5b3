using System.Net.Sockets;
using System.Threading.Channels;
using MoonSharp.Interpreter;
using Microsoft.Extensions.Logging;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// A TCP client socket owned by a Lua instance — the real implementation
/// behind sock.tcp(host, port).
///
/// A background task does the actual connect + read loop; it never touches
/// the script. Callbacks registered with :on_data / :on_close always run
/// through the runtime's scheduling channel, so the in-thread callback
/// invariant holds: a slow script delays only this socket's own data.
///
/// Lifecycle: the socket stays alive (read + write) until the remote end
/// closes or a script calls :close()/:force_close().
/// </summary>
internal sealed class LuaTcpSocket : ILuaSocket
{
    private readonly LuaInstanceRuntime _runtime;
    private readonly string _host;
    private readonly int _port;
    private readonly int _connectTimeoutMs;
    private readonly TcpClient _client = new();
    /// <summary>
    /// Unbounded, but not unguarded: Send() enforces
    /// LuaRuntimeOptions.MaxPendingSendBytes before enqueueing.
    /// </summary>
    private readonly Channel<byte[]> _writes = Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource _cts = new();
    private long _registryId;
    private readonly object _handlerSync = new();
    private List<byte[]>? _pendingData;
    private int _pendingDataBytes;
    private bool _warnedReceiveOverflow;
    private long _pendingSendBytes;
    private string? _pendingCloseReason;
    private Closure? _onData;
    private Closure? _onClose;
    private int _closed;

    public LuaTcpSocket(LuaInstanceRuntime runtime, string host, int port, int connectTimeoutMs)
    {
        _runtime = runtime;
        _host = host;
        _port = port;
        _connectTimeoutMs = connectTimeoutMs;
    }

    public void Start()
    {
        // Registration happens before the background task starts, so the registry already holds
        // this socket if the connect fails at once and CloseWithReason removes it.
        _registryId = _runtime.SocketRegistry.Register(this);
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // The linked source ends the connect on either the timeout or a script close. Only a
            // close sets _cts, which is how the catch below tells the two apart.
            connectCts.CancelAfter(_connectTimeoutMs);
            await _client.ConnectAsync(_host, _port, connectCts.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A cancelled _cts means the script closed the socket itself, so no on_close reason is
            // reported. A timeout or refusal does report one.
            CloseWithReason(_cts.IsCancellationRequested ? null
                : $"connect failed: {ex.Message}");
            return;
        }

        var stream = _client.GetStream();
        var sendTask = SendLoopAsync(stream);
        var receiveTask = ReceiveLoopAsync(stream);
        // Only one loop has to end here. Whichever loop fails or sees EOF calls CloseWithReason,
        // and that cancels _cts and stops the other loop.
        await Task.WhenAny(sendTask, receiveTask).ConfigureAwait(false);
    }

    private async Task SendLoopAsync(NetworkStream stream)
    {
        try
        {
            await foreach (var payload in _writes.Reader.ReadAllAsync(_cts.Token)
                .ConfigureAwait(false))
            {
                await stream.WriteAsync(payload, _cts.Token).ConfigureAwait(false);
                // The counter drops only after the write completes, so bytes stay counted against
                // MaxPendingSendBytes while they sit in the queue or in flight.
                Interlocked.Add(ref _pendingSendBytes, -payload.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // close() — drop anything still queued.
        }
        catch (Exception ex)
        {
            CloseWithReason($"send failed: {ex.Message}");
        }
    }

    private async Task ReceiveLoopAsync(NetworkStream stream)
    {
        var buffer = new byte[8192];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                int read = await stream.ReadAsync(buffer, _cts.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    CloseWithReason("connection closed by remote host");
                    return;
                }

                // The buffer is reused on every read, so each chunk is copied out before it is
                // posted to the script.
                DeliverData(buffer.AsSpan(0, read).ToArray());
            }
        }
        catch (OperationCanceledException)
        {
            // close() — the remote side did not initiate this one.
        }
        catch (Exception ex)
        {
            CloseWithReason(_cts.IsCancellationRequested ? null
                : $"receive failed: {ex.Message}");
        }
    }

    private void DeliverData(byte[] chunk)
    {
        lock (_handlerSync)
        {
            if (_onData is not null)
            {
                _runtime.PostClosure("tcp on_data", _onData, new object[] { chunk });
                return;
            }

            // Hold data until a callback is registered rather than dropping
            // it — a script must not have to race its own connect()/on_data().
            // Bounded by MaxBufferedReceiveBytes: a peer streaming forever
            // into a handler-less connection must not fill memory unbounded.
            _pendingData ??= new List<byte[]>();
            // The whole chunk is refused when it would cross the cap. For example, with a cap of
            // 65536 and 60000 bytes held, a 8192-byte chunk is dropped entirely rather than cut
            // down.
            if (_pendingDataBytes + chunk.Length
                > _runtime.Options.MaxBufferedReceiveBytes)
            {
                _runtime.AddReceiveBytesDropped(chunk.Length);
                // The warning is logged once per socket, but every dropped chunk is still counted.
                if (!_warnedReceiveOverflow)
                {
                    _warnedReceiveOverflow = true;
                    _runtime.LogInstanceWarning(
                        $"tcp {_host}:{_port}: receive buffer full " +
                        $"(MaxBufferedReceiveBytes {_runtime.Options.MaxBufferedReceiveBytes}) before " +
                        "on_data was registered; dropping further data (counted in stats)");
                }
                return;
            }
            _pendingDataBytes += chunk.Length;
            _pendingData.Add(chunk);
        }
    }

    // ILuaSocket

    public void Send(byte[] payload)
    {
        if (Volatile.Read(ref _closed) != 0)
            throw new ScriptRuntimeException("sock.send: socket is closed");
        // Enforced here, not just advertised: a peer that stops reading
        // would otherwise let the send queue grow without limit.
        if (Interlocked.Add(ref _pendingSendBytes, payload.Length)
            > _runtime.Options.MaxPendingSendBytes)
        {
            Interlocked.Add(ref _pendingSendBytes, -payload.Length);
            throw new ScriptRuntimeException(
                $"sock.send: MaxPendingSendBytes ({_runtime.Options.MaxPendingSendBytes}) exceeded — " +
                "the remote end is not reading fast enough");
        }
        // The channel is unbounded and is completed only by close, so TryWrite either queues the
        // payload or quietly drops it after a close that happened since the check above.
        _writes.Writer.TryWrite(payload);
    }

    public void OnData(Closure handler)
    {
        lock (_handlerSync)
        {
            _onData = handler;
            // A null handler clears the callback and keeps anything already buffered. The first
            // non-null handler gets the held chunks in arrival order.
            if (handler is not null && _pendingData is { Count: > 0 } pending)
            {
                _pendingData = null;
                _pendingDataBytes = 0;
                foreach (var chunk in pending)
                    _runtime.PostClosure("tcp on_data", handler, new object[] { chunk });
            }
        }
    }

    public void OnClose(Closure handler)
    {
        lock (_handlerSync)
        {
            _onClose = handler;
            // The connection may already have closed before the script
            // registered a callback — replay the stored reason once.
            if (handler is not null && _pendingCloseReason is not null)
            {
                var reason = _pendingCloseReason;
                _pendingCloseReason = null;
                _runtime.PostClosure("tcp on_close", handler, new object[] { reason });
            }
        }
    }

    public void Close() => CloseWithReason(null);

    public void ForceClose() => CloseWithReason(null);

    /// <summary>One-shot teardown. reason is null for a locally requested
    /// close (no on_close callback); non-null means the remote side or a
    /// failure ended the connection and on_close should run.</summary>
    private void CloseWithReason(string? reason)
    {
        // Only the first caller tears down. The remote end, a loop failure and a script close can
        // all arrive here at once.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;

        _cts.Cancel();
        // Completing the writer makes later Sends and the send loop see a finished channel.
        _writes.Writer.TryComplete();
        try { _client.Close(); }
        catch { /* already closing */ }

        // Removing the socket from the registry frees its slot even when no callback ever runs.
        _runtime.SocketRegistry.Remove(_registryId);

        if (reason is not null)
        {
            // Both the callback and the stored reason are checked under the same lock as OnClose,
            // so a reason is either posted now or replayed there, never lost and never sent twice.
            lock (_handlerSync)
            {
                if (_onClose is not null)
                    _runtime.PostClosure("tcp on_close", _onClose, new object[] { reason });
                else
                    _pendingCloseReason = reason; // replayed by a later OnClose()
            }
        }
        // Disposing is last because every use of _cts above this line needs it undisposed.
        _cts.Dispose();
    }
}
