/*
 * Wraps one backend's WebSocket as a framed tunnel. A background receive loop parses JSON frames
 * and dispatches them: it answers hello and heartbeat, completes pending RPC calls by id, serves
 * backend-initiated RPCs through InboundRpcHandler and feeds stream data into registered pipes.
 * Outbound frames share one send lock, so only one message is written at a time. StartReceiving
 * must be called to start the loop; when the loop ends, pending RPCs are cancelled, pipes are
 * completed and Disconnected is raised.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Security;
using Microsoft.Extensions.Logging;

namespace TelreLia.Services.Cloud.Tunnel;

public sealed class TunnelConnection : IAsyncDisposable
{
    private readonly WebSocket _socket;
    private readonly ILogger _logger;
    /// <summary>
    /// RPC calls waiting for a response, keyed by request id; each entry is removed by its own
    /// caller's finally block, not by the receive loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TunnelFrame>> _pending = new();
    private readonly ConcurrentDictionary<string, StreamPipe> _streams = new();
    /// <summary>
    /// A WebSocket allows only one send in flight, so every outbound frame goes through this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Incremented on each hello and read atomically through Version.
    /// </summary>
    private long _version;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;

    public TunnelConnection(string serverKeyId, ServerKey serverKey, WebSocket socket, ILogger logger)
    {
        ServerKeyId = serverKeyId;
        ServerKey = serverKey;
        _socket = socket;
        _logger = logger;
    }

    public string ServerKeyId { get; }
    public ServerKey ServerKey { get; }
    public TunnelHello? Hello { get; private set; }
    public string? RemoteIp { get; set; }
    public string? SessionId { get; private set; }
    public string? CloudSessionPublicKeyPem { get; private set; }
    public string? CloudSessionPrivateKeyPem { get; private set; }
    public bool IsConnected => _socket.State == WebSocketState.Open;
    public long Version => Interlocked.Read(ref _version);
    public event Action<TunnelConnection>? Disconnected;

    /// <summary>Handles backend-initiated RPC frames (e.g. VsinkIngress).</summary>
    public Func<TunnelFrame, CancellationToken, Task<object?>>? InboundRpcHandler { get; set; }

    /// <summary>
    /// Each hello creates a fresh session key pair and session id, replacing any earlier ones, and
    /// then bumps Version.
    /// </summary>
    public void SetHello(TunnelHello hello)
    {
        Hello = hello;
        var pair = TunnelSessionCrypto.GenerateKeyPair();
        SessionId = Guid.NewGuid().ToString("N");
        CloudSessionPublicKeyPem = pair.PublicKeyPem;
        CloudSessionPrivateKeyPem = pair.PrivateKeyPem;
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// The linked source lets DisposeAsync stop the loop separately from the given token; the task
    /// is kept so DisposeAsync can await it.
    /// </summary>
    public void StartReceiving(CancellationToken ct)
    {
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _receiveTask = ReceiveLoopAsync(_receiveCts.Token);
    }

    /// <summary>
    /// Serializes before taking the lock to keep the locked section short. Throws
    /// InvalidOperationException once the socket is no longer open, and sends each frame as one
    /// complete text message.
    /// </summary>
    public async Task SendAsync(TunnelFrame frame, CancellationToken ct = default)
    {
        var bytes = TunnelJson.SerializeFrame(frame);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_socket.State != WebSocketState.Open)
                throw new InvalidOperationException("Tunnel socket is not open");
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// The id is registered before sending, so a fast response cannot arrive before its waiter
    /// exists. The default timeout is 30 seconds; a timeout, caller cancellation or the end of the
    /// receive loop cancels the returned task.
    /// </summary>
    public async Task<TunnelFrame> RequestRpcAsync(
        string method,
        JsonElement payload,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the result from the receive loop does
        // not run the caller's code on that loop.
        var tcs = new TaskCompletionSource<TunnelFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pending.TryAdd(id, tcs))
            throw new InvalidOperationException("Failed to register RPC id");

        var request = new TunnelFrame
        {
            Channel = TunnelChannelType.Rpc,
            Kind = TunnelMessageKind.RpcRequest,
            Id = id,
            Payload = TunnelJson.ToElement(new { method, payload })
        };

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        try
        {
            await SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            // Registering after the send means cancellation during the send surfaces from
            // SendAsync itself; if the token is already cancelled, the callback fires at once.
            await using var reg = timeoutCts.Token.Register(() => tcs.TrySetCanceled(timeoutCts.Token));
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    public async Task<HttpProxyResponse> HttpProxyAsync(HttpProxyRequest request, CancellationToken ct = default)
    {
        // Passing null timeout uses the 30-second default. A payload that deserializes to null
        // throws; otherwise the result goes through HttpProxyResponse.EnsureValid together with
        // the raw payload.
        var response = await RequestRpcAsync("HttpProxy", TunnelJson.ToElement(request), null, ct)
            .ConfigureAwait(false);
        return HttpProxyResponse.EnsureValid(
            TunnelJson.DeserializePayload<HttpProxyResponse>(response.Payload)
            ?? throw new InvalidOperationException("Empty HttpProxy response"),
            response.Payload);
    }

    public StreamPipe OpenLocalStream(string streamId)
    {
        var pipe = new StreamPipe(streamId);
        // Assigning through the indexer replaces an existing pipe with the same id without
        // completing it.
        _streams[streamId] = pipe;
        return pipe;
    }

    public bool TryGetStream(string streamId, out StreamPipe pipe) => _streams.TryGetValue(streamId, out pipe!);

    /// <summary>
    /// Unknown or already closed ids are ignored; completing the pipe lets its reader finish after
    /// draining buffered data.
    /// </summary>
    public void CloseStream(string streamId)
    {
        if (!_streams.TryRemove(streamId, out var pipe))
            return;
        pipe.Complete();
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // 64 KB per read; longer messages are assembled from several reads in the memory stream
        // until EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult? result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // A close message ends the loop, and the finally block below still runs
                    // cleanup.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                TunnelFrame frame;
                try
                {
                    // A frame that fails to parse is logged and skipped, and the connection stays
                    // up.
                    frame = TunnelJson.DeserializeFrame(ms.ToArray());
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Invalid tunnel frame from {ServerKeyId}", ServerKeyId);
                    continue;
                }

                // Frames are handled one at a time, so a slow inbound RPC handler or stream write
                // delays every later frame, RPC responses included.
                await HandleIncomingAsync(frame, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (WebSocketException ex)
        {
            _logger.LogInformation(ex, "Tunnel closed for {ServerKeyId}", ServerKeyId);
        }
        finally
        {
            // Cancels waiters still in the table; the callers then remove their own entries.
            foreach (var pending in _pending)
                pending.Value.TrySetCanceled();
            foreach (var stream in _streams)
                stream.Value.Complete();
            // Raised whenever the loop ends: close message, cancellation, socket error or the
            // socket leaving Open. Exceptions of other types propagate after this cleanup and
            // fault the receive task.
            Disconnected?.Invoke(this);
        }
    }

    private async Task HandleIncomingAsync(TunnelFrame frame, CancellationToken ct)
    {
        switch (frame.Kind)
        {
            case TunnelMessageKind.Hello:
            {
                // A null payload result falls back to a default hello, so the handshake still
                // completes.
                var hello = TunnelJson.DeserializePayload<TunnelHello>(frame.Payload) ?? new TunnelHello();
                SetHello(hello);
                // The ack carries the session id and public key that SetHello just generated, and
                // NodeId is sent empty.
                await SendAsync(new TunnelFrame
                {
                    Channel = TunnelChannelType.Control,
                    Kind = TunnelMessageKind.HelloAck,
                    Payload = TunnelJson.ToElement(new TunnelHelloAck
                    {
                        NodeId = "",
                        ProtocolVersion = "1",
                        SessionId = SessionId!,
                        CloudSessionPublicKeyPem = CloudSessionPublicKeyPem!
                    })
                }, ct).ConfigureAwait(false);
                break;
            }
            case TunnelMessageKind.Heartbeat:
                // Echoes the heartbeat's id so the sender can match the ack.
                await SendAsync(new TunnelFrame
                {
                    Channel = TunnelChannelType.Control,
                    Kind = TunnelMessageKind.HeartbeatAck,
                    Id = frame.Id
                }, ct).ConfigureAwait(false);
                break;
            case TunnelMessageKind.RpcResponse:
                // Responses with unknown or already removed ids are dropped without notice.
                if (frame.Id != null && _pending.TryGetValue(frame.Id, out var pendingTcs))
                    pendingTcs.TrySetResult(frame);
                break;
            case TunnelMessageKind.RpcRequest:
                // With no handler set, inbound RPC requests get no response at all.
                if (InboundRpcHandler != null)
                {
                    object? rpcResult;
                    try
                    {
                        rpcResult = await InboundRpcHandler(frame, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Inbound RPC failed for {ServerKeyId}", ServerKeyId);
                        // A handler failure goes back to the backend as an error object with the
                        // exception message, and the receive loop keeps running.
                        rpcResult = new { error = ex.Message };
                    }

                    await SendAsync(new TunnelFrame
                    {
                        Channel = TunnelChannelType.Rpc,
                        Kind = TunnelMessageKind.RpcResponse,
                        Id = frame.Id,
                        Payload = TunnelJson.ToElement(rpcResult)
                    }, ct).ConfigureAwait(false);
                }

                break;
            case TunnelMessageKind.StreamData:
                if (frame.StreamId != null && _streams.TryGetValue(frame.StreamId, out var pipe))
                {
                    try
                    {
                        // Data arrives base64-encoded inside a StreamDataPayload. A payload
                        // without data is ignored, and decode or write failures other than
                        // cancellation are logged without ending the connection.
                        var payload = frame.Payload is { } p
                            ? TunnelJson.DeserializePayload<StreamDataPayload>(p)
                            : null;
                        if (payload?.DataBase64 != null)
                            await pipe.WriteFromRemoteAsync(Convert.FromBase64String(payload.DataBase64), ct)
                                .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Stream data dropped for {ServerKeyId}", ServerKeyId);
                    }
                }

                break;
            // Close and error both complete the local pipe. Kinds not listed in this switch, such
            // as StreamOpen or the ack kinds, are ignored.
            case TunnelMessageKind.StreamClose:
            case TunnelMessageKind.StreamError:
                if (frame.StreamId != null)
                    CloseStream(frame.StreamId);
                break;
        }
    }

    /// <summary>
    /// Cancels and awaits the receive loop first, ignoring its failures, so its cleanup runs before
    /// the lock and socket are disposed; then it attempts a normal close if the socket can still
    /// send one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _receiveCts?.Cancel();
        if (_receiveTask != null)
        {
            try
            {
                await _receiveTask.ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }

        _receiveCts?.Dispose();
        _sendLock.Dispose();
        if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "dispose", CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }

        _socket.Dispose();
    }
}
