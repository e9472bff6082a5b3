/*
 * Connects, sends session.update, and reads events in the same way as the Grok session, but adds
 * resampling. Outgoing PCM at VoiceAgentConstants.SampleRate is upsampled to WireSampleRate before
 * each append. Incoming audio-delta events are rewritten with downsampled audio before OnEvent
 * sees them, while every other message passes through unchanged. Both resamplers keep leftover
 * samples and phase between calls, so audio must be fed in stream order, and the two directions
 * never share state. DisposeAsync cancels the reader, closes the socket, and resets both
 * resamplers.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// OpenAI Realtime API over WebSocket (GA session shape).
/// wss://api.openai.com/v1/realtime
/// </summary>
public sealed class OpenAiRealtimeSession : IVoiceUpstreamSession, IAsyncDisposable
{
    /// <summary>
    /// Both resamplers use this rate, and OpenAiSessionBuilder declares it as the session's input
    /// and output format, so the two stay in step.
    /// </summary>
    public const int WireSampleRate = 24000;

    public const string OpenAiRealtimeUrl = "wss://api.openai.com/v1/realtime";
    readonly string _url;
    readonly string _apiKey;
    readonly string _model;
    readonly JsonElement _sessionUpdate;
    /// <summary>
    /// Each direction has its own stateful instance. Sharing one would mix the uplink and downlink
    /// sample histories.
    /// </summary>
    readonly PcmResampler _upsampler = new(VoiceAgentConstants.SampleRate, WireSampleRate);
    readonly PcmResampler _downsampler = new(WireSampleRate, VoiceAgentConstants.SampleRate);

    ClientWebSocket? _ws;
    Task? _readerTask;
    CancellationTokenSource? _readerCts;
    readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <param name="url">Realtime socket address; null or blank uses <see cref="OpenAiRealtimeUrl"/>.</param>
    public OpenAiRealtimeSession(string apiKey, string model, JsonElement sessionUpdate, string? url = null)
    {
        _url = string.IsNullOrWhiteSpace(url) ? OpenAiRealtimeUrl : url;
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
        var url = $"{_url}?model={Uri.EscapeDataString(_model)}";
        await _ws.ConnectAsync(new Uri(url), cancellationToken);

        await SendRawAsync(_sessionUpdate.GetRawText(), cancellationToken);

        _readerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _readerTask = Task.Run(() => ReadLoopAsync(_readerCts.Token), _readerCts.Token);
    }

    public async Task AppendPcmAsync(byte[] frame, CancellationToken cancellationToken)
    {
        if (_ws?.State != WebSocketState.Open)
            return;
        // The upsampler may hold samples back. An empty result, such as a lone first sample, means
        // there is nothing to send yet.
        var upsampled = _upsampler.Resample(frame);
        if (upsampled.Length == 0)
            return;
        var json = JsonSerializer.Serialize(new
        {
            type = "input_audio_buffer.append",
            audio = Convert.ToBase64String(upsampled)
        });
        await SendRawAsync(json, cancellationToken);
    }

    /// <summary>
    /// Merges the frames first so the resampler sees one continuous run and a single append is
    /// sent.
    /// </summary>
    public async Task AppendManyAsync(IReadOnlyList<byte[]> frames, CancellationToken cancellationToken)
    {
        if (frames.Count == 0 || _ws?.State != WebSocketState.Open)
            return;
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
        // The lock serialises sends, because the socket allows only one pending send.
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
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                try
                {
                    var doc = JsonDocument.Parse(ms.ToArray());
                    // DownsampleAudioDeltas may dispose doc and return a new document, so handlers
                    // only ever receive its return value.
                    OnEvent?.Invoke(DownsampleAudioDeltas(doc));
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
            // Fires however the reader ends. Handler exceptions are swallowed so the reader task
            // cannot fault.
            try { Closed?.Invoke(); } catch { /* ignore */ }
        }
    }

    /// <summary>Convert 24 kHz model audio back to 16 kHz for the bridge.</summary>
    JsonDocument DownsampleAudioDeltas(JsonDocument doc)
    {
        var root = doc.RootElement;
        // A message with no type, a non-audio type, an empty payload or invalid base64 is returned
        // as it came.
        if (!root.TryGetProperty("type", out var typeEl))
            return doc;
        var type = typeEl.GetString() ?? "";

        // GA + beta audio delta types
        if (type != "response.output_audio.delta" && type != "response.audio.delta")
            return doc;

        string? b64 = null;
        // When both fields exist, delta is read rather than audio.
        if (root.TryGetProperty("delta", out var deltaEl))
            b64 = deltaEl.GetString();
        else if (root.TryGetProperty("audio", out var audioEl))
            b64 = audioEl.GetString();

        if (string.IsNullOrEmpty(b64))
            return doc;

        byte[] pcm;
        try
        {
            pcm = Convert.FromBase64String(b64);
        }
        catch
        {
            // Base64 that cannot be decoded leaves the event unchanged, still at the wire rate.
            return doc;
        }

        // The result can be shorter than the plain rate ratio predicts, because the resampler
        // keeps at least one trailing sample as the left edge of the next delta.
        var out16k = _downsampler.Resample(pcm);
        if (out16k.Length == 0)
        {
            doc.Dispose();
            // The replacement keeps only type and an empty delta. Other fields of the original are
            // dropped, and a response.audio.delta comes out typed as response.output_audio.delta.
            return JsonDocument.Parse("{\"type\":\"response.output_audio.delta\",\"delta\":\"\"}");
        }

        var outB64 = Convert.ToBase64String(out16k);
        using var ms = new MemoryStream();
        // Copies each property in its original order and swaps only the delta or audio value for
        // the new base64. Disposing the writer flushes it before ms.ToArray is read.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("delta") || prop.NameEquals("audio"))
                    w.WriteString(prop.Name, outB64);
                else
                    prop.WriteTo(w);
            }
            w.WriteEndObject();
        }

        // doc is disposed only after all of root's properties are written, because root reads from
        // doc's memory.
        doc.Dispose();
        return JsonDocument.Parse(ms.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        try { _readerCts?.Cancel(); } catch { /* ignore */ }
        if (_readerTask != null)
        {
            // The wait is capped at two seconds so disposal still goes ahead if the reader hangs.
            try { await _readerTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { /* ignore */ }
        }
        if (_ws != null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                }
            }
            catch { /* ignore */ }
            _ws.Dispose();
            _ws = null;
        }
        // Clears buffered samples and phase so no leftover audio remains in either resampler.
        _upsampler.Reset();
        _downsampler.Reset();
        _sendLock.Dispose();
    }
}
