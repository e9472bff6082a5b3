/*
 * Opens a WebSocket to the realtime service, authenticates with a bearer key, and passes the model
 * as a query parameter. It sends the prepared session.update as the first message, then starts a
 * background reader. The reader rebuilds fragmented frames into JSON documents, raises OnEvent for
 * each one, and raises Closed when it stops. Audio goes out unchanged as base64
 * input_audio_buffer.append messages, and every send shares one lock. OpenAsync must run before
 * any send, because sends on a socket that is not open are dropped without error.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// xAI Grok realtime voice WebSocket (OpenAI-compatible Realtime protocol).
/// wss://api.x.ai/v1/realtime — sample rate follows session.update audio formats.
/// </summary>
public sealed class GrokRealtimeSession : IVoiceUpstreamSession, IAsyncDisposable
{
    public const string GrokRealtimeUrl = "wss://api.x.ai/v1/realtime";
    readonly string _url;
    readonly string _apiKey;
    readonly string _model;
    /// <summary>
    /// Sent verbatim as the first message after connecting.
    /// </summary>
    readonly JsonElement _sessionUpdate;

    ClientWebSocket? _ws;
    Task? _readerTask;
    CancellationTokenSource? _readerCts;
    /// <summary>
    /// ClientWebSocket allows only one pending send, so appends and raw sends from different tasks
    /// take this one-slot lock in turn.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <param name="url">Realtime socket address; null or blank uses <see cref="GrokRealtimeUrl"/>.</param>
    public GrokRealtimeSession(string apiKey, string model, JsonElement sessionUpdate, string? url = null)
    {
        _url = string.IsNullOrWhiteSpace(url) ? GrokRealtimeUrl : url;
        _apiKey = apiKey;
        _model = model;
        _sessionUpdate = sessionUpdate;
    }

    public event Action<JsonDocument>? OnEvent;
    public event Action? Closed;
    public bool IsOpen => _ws?.State == WebSocketState.Open;

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        _ws = new ClientWebSocket();
        _ws.Options.SetRequestHeader("Authorization", $"Bearer {_apiKey}");
        // The model name is escaped, so characters such as '&' or '/' stay inside the query value.
        var url = $"{_url}?model={Uri.EscapeDataString(_model)}";
        await _ws.ConnectAsync(new Uri(url), cancellationToken);

        await SendRawAsync(_sessionUpdate.GetRawText(), cancellationToken);

        // The linked source lets both the caller's token and DisposeAsync stop the reader.
        _readerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _readerTask = Task.Run(() => ReadLoopAsync(_readerCts.Token), _readerCts.Token);
    }

    public async Task AppendPcmAsync(byte[] frame, CancellationToken cancellationToken)
    {
        if (_ws?.State != WebSocketState.Open)
            return;
        var json = JsonSerializer.Serialize(new
        {
            type = "input_audio_buffer.append",
            audio = Convert.ToBase64String(frame)
        });
        await SendRawAsync(json, cancellationToken);
    }

    public async Task AppendManyAsync(IReadOnlyList<byte[]> frames, CancellationToken cancellationToken)
    {
        if (frames.Count == 0 || _ws?.State != WebSocketState.Open)
            return;
        // Concatenates the frames in order so a batch goes out as one append message. For example,
        // frames of 640 and 320 bytes become one 960-byte buffer.
        var merged = new byte[frames.Sum(f => f.Length)];
        var o = 0;
        foreach (var f in frames)
        {
            Buffer.BlockCopy(f, 0, merged, o, f.Length);
            o += f.Length;
        }
        await AppendPcmAsync(merged, cancellationToken);
    }

    public async Task SendRawAsync(string json, CancellationToken cancellationToken)
    {
        if (_ws?.State != WebSocketState.Open)
            return;
        var bytes = Encoding.UTF8.GetBytes(json);
        // The lock is taken before the try block, so a cancelled wait throws without releasing a
        // lock it never held.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        if (_ws == null) return;
        // Messages larger than 64 KiB arrive over several receives and are collected in the stream
        // until EndOfMessage.
        var buffer = new byte[1024 * 64];
        try
        {
            while (!cancellationToken.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(buffer, cancellationToken);
                    // A close frame ends the loop at once, and the finally block still raises
                    // Closed.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                try
                {
                    // The parsed document is handed to the handlers and never disposed here.
                    var json = JsonDocument.Parse(ms.ToArray());
                    OnEvent?.Invoke(json);
                }
                catch
                {
                    // ignore malformed messages and handler failures
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Runs however the loop ends: on a close frame, cancellation, a socket error, or the
            // socket leaving Open. Handler exceptions are swallowed so they cannot fault the
            // reader task.
            try { Closed?.Invoke(); } catch { /* ignore */ }
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { _readerCts?.Cancel(); } catch { /* ignore */ }
        if (_readerTask != null)
        {
            // The wait is capped at two seconds, so a stuck reader cannot block disposal.
            try { await _readerTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { /* ignore */ }
        }
        if (_ws != null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    // CancellationToken.None keeps a cancelled caller token from cutting the close
                    // handshake short.
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                }
            }
            catch { /* ignore */ }
            _ws.Dispose();
            _ws = null;
        }
        _sendLock.Dispose();
    }
}
