using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// A WebSocket client owned by a Lua instance — the real implementation
/// behind sock.ws(url, opts). Text frames only; a masked
/// ClientWebSocket does the HTTP upgrade handshake and the RFC 6455
/// framing.
///
/// Same callback contract as LuaTcpSocket: all on_message/on_close
/// callbacks run on the instance's scheduling channel.
/// </summary>
internal sealed class LuaWebSocket : ILuaSocket
{
    /// <summary>Hard cap on a reassembled incoming message — an
    /// un-fragmented continuation stream with no EndOfMessage would
    /// otherwise grow unbounded.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    private readonly LuaInstanceRuntime _runtime;
    private readonly Uri _uri;
    private readonly Dictionary<string, string> _headers;
    private readonly int _connectTimeoutMs;
    private readonly ClientWebSocket _ws = new();
    /// <summary>See LuaTcpSocket._writes: bounded by Send()'s
    /// MaxPendingSendBytes check.</summary>
    private readonly Channel<string> _writes = Channel.CreateUnbounded<string>();
    private readonly CancellationTokenSource _cts = new();
    private long _registryId;
    private readonly object _handlerSync = new();
    private List<string>? _pendingMessages;
    private int _pendingMessageBytes;
    private bool _warnedReceiveOverflow;
    private long _pendingSendBytes;
    private string? _pendingCloseReason;
    private Closure? _onMessage;
    private Closure? _onClose;
    private int _closed;

    public LuaWebSocket(LuaInstanceRuntime runtime, Uri uri,
        Dictionary<string, string> headers, int connectTimeoutMs)
    {
        _runtime = runtime;
        _uri = uri;
        _headers = headers;
        _connectTimeoutMs = connectTimeoutMs;
        // Keep an otherwise-quiet connection open through NAT-heavy venue
        // networks.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        foreach (var (name, value) in headers)
        {
            try { _ws.Options.SetRequestHeader(name, value); }
            catch (ArgumentException)
            {
                // SetRequestHeader rejects the handful of headers
                // ClientWebSocket manages itself (Host, etc.); silently
                // ignoring a script-supplied one matches "best effort".
            }
        }
    }

    public void Start()
    {
        _registryId = _runtime.SocketRegistry.Register(this);
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            connectCts.CancelAfter(_connectTimeoutMs);
            // The same timeout and close split as LuaTcpSocket: a cancelled _cts means a local
            // close and no reason.
            await _ws.ConnectAsync(_uri, connectCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CloseWithReason(_cts.IsCancellationRequested ? null
                : $"connect failed: {ex.Message}");
            return;
        }

        var sendTask = SendLoopAsync();
        var receiveTask = ReceiveLoopAsync();
        await Task.WhenAny(sendTask, receiveTask).ConfigureAwait(false);
    }

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var text in _writes.Reader.ReadAllAsync(_cts.Token)
                .ConfigureAwait(false))
            {
                // UTF8 text frame; WebSocketMessageType.Text is the common
                // shape for JSON-style command protocols and admits any
                // UTF-8 payload.
                var bytes = Encoding.UTF8.GetBytes(text);
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text,
                    endOfMessage: true, _cts.Token).ConfigureAwait(false);
                // Send charged text.Length, which counts UTF-16 chars, so the same unit is
                // released here. The cap is measured in chars, not in encoded bytes.
                Interlocked.Add(ref _pendingSendBytes, -text.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // close() — fall through; CloseWithReason handles shutdown
        }
        catch (Exception ex)
        {
            CloseWithReason($"send failed: {ex.Message}");
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            // Checking the state ends the loop once a close handshake leaves Open, and the check
            // after the loop then reports the remote close.
            while (!_cts.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token)
                    .ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The peer's close description becomes the on_close reason. An empty
                    // description is still non-null, so on_close still runs.
                    CloseWithReason(result.CloseStatusDescription
                        ?? "connection closed by remote host");
                    return;
                }
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    // Binary frames are ignored (text-only); drop
                    // whatever was buffered so it is not stitched into a
                    // later text message.
                    message.SetLength(0);
                    continue;
                }

                // The cap applies to the message reassembled across frames. With the 1 MiB cap,
                // 1040000 buffered bytes plus a 16384-byte frame closes the connection.
                if (message.Length + result.Count > MaxMessageBytes)
                {
                    CloseWithReason($"websocket message exceeded the {MaxMessageBytes / 1024} KB cap");
                    return;
                }
                message.Write(buffer, 0, result.Count);

                if (result.EndOfMessage)
                {
                    // GetBuffer avoids a copy but may be longer than the data, so only Length
                    // bytes are decoded. SetLength(0) then reuses that capacity for the next
                    // message.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    DeliverMessage(text);
                }
            }
            if (!_cts.IsCancellationRequested)
                CloseWithReason("connection closed by remote host");
        }
        catch (OperationCanceledException)
        {
            // close()
        }
        catch (Exception ex)
        {
            CloseWithReason(_cts.IsCancellationRequested ? null
                : $"receive failed: {ex.Message}");
        }
    }

    private void DeliverMessage(string text)
    {
        lock (_handlerSync)
        {
            if (_onMessage is not null)
            {
                _runtime.PostClosure("websocket on_message", _onMessage, new object[] { text });
                return;
            }

            // Hold messages until a callback is registered rather than
            // dropping them — a script should not have to race its own
            // connect()/on_message() registration. Bounded by
            // MaxBufferedReceiveBytes: an ignored message stream must not
            // grow memory without limit.
            _pendingMessages ??= new List<string>();
            // Buffered messages are measured in UTF-8 bytes, while sends are measured in chars.
            int byteCount = Encoding.UTF8.GetByteCount(text);
            if (_pendingMessageBytes + byteCount
                > _runtime.Options.MaxBufferedReceiveBytes)
            {
                _runtime.AddReceiveBytesDropped(byteCount);
                if (!_warnedReceiveOverflow)
                {
                    _warnedReceiveOverflow = true;
                    _runtime.LogInstanceWarning(
                        $"websocket {_uri}: receive buffer full " +
                        $"(MaxBufferedReceiveBytes {_runtime.Options.MaxBufferedReceiveBytes}) before " +
                        "on_message was registered; dropping further data (counted in stats)");
                }
                return;
            }
            _pendingMessageBytes += byteCount;
            _pendingMessages.Add(text);
        }
    }

    /// <summary>
    /// Queues a text frame for sending.
    /// </summary>
    public void Send(string payload)
    {
        if (Volatile.Read(ref _closed) != 0)
            throw new ScriptRuntimeException("sock.send: socket is closed");
        // The add, check and undo pattern matches LuaTcpSocket.Send, so racing senders cannot both
        // get past the cap.
        if (Interlocked.Add(ref _pendingSendBytes, payload.Length)
            > _runtime.Options.MaxPendingSendBytes)
        {
            Interlocked.Add(ref _pendingSendBytes, -payload.Length);
            throw new ScriptRuntimeException(
                $"sock.send: MaxPendingSendBytes ({_runtime.Options.MaxPendingSendBytes}) exceeded — " +
                "the remote end is not reading fast enough");
        }
        _writes.Writer.TryWrite(payload);
    }

    public void OnMessage(Closure handler)
    {
        lock (_handlerSync)
        {
            _onMessage = handler;
            // The behaviour matches LuaTcpSocket.OnData: a null handler keeps the buffer, and held
            // messages are replayed in order to the first real handler.
            if (handler is not null && _pendingMessages is { Count: > 0 } pending)
            {
                _pendingMessages = null;
                _pendingMessageBytes = 0;
                foreach (var text in pending)
                    _runtime.PostClosure("websocket on_message", handler, new object[] { text });
            }
        }
    }

    public void OnClose(Closure handler)
    {
        lock (_handlerSync)
        {
            _onClose = handler;
            if (handler is not null && _pendingCloseReason is not null)
            {
                var reason = _pendingCloseReason;
                _pendingCloseReason = null;
                _runtime.PostClosure("websocket on_close", handler, new object[] { reason });
            }
        }
    }

    public void Close() => CloseWithReason(null);

    public void ForceClose() => CloseWithReason(null);

    private void CloseWithReason(string? reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;

        _cts.Cancel();
        _writes.Writer.TryComplete();
        try
        {
            // A polite close, not awaited — don't block up.
            var state = _ws.State;
            // A close frame may only be sent from these two states. ConnectAsync failures and a
            // peer that has already closed skip it.
            if (state is WebSocketState.Open or WebSocketState.CloseReceived)
                _ = _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { /* already closing */ }
        // Disposing straight after an unawaited CloseAsync can abort that close frame. The close
        // is best effort only.
        try { _ws.Dispose(); }
        catch { /* ditto */ }

        _runtime.SocketRegistry.Remove(_registryId);

        if (reason is not null)
        {
            lock (_handlerSync)
            {
                // As in LuaTcpSocket, this check runs under the same lock as OnClose, so the
                // reason is delivered or stored exactly once.
                if (_onClose is not null)
                    _runtime.PostClosure("websocket on_close", _onClose, new object[] { reason });
                else
                    _pendingCloseReason = reason; // replayed by a later OnClose()
            }
        }
        _cts.Dispose();
    }
}
