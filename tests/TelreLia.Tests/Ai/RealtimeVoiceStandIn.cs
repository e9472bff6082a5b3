// Stands in for a realtime voice API socket (the OpenAI / xAI realtime protocol at
// ws://…/v1/realtime) on 127.0.0.1 and a free port. It answers from what it receives: appended
// audio louder than SpeechRms is one utterance; the first quiet chunk after it ends the utterance,
// and the reply speaks the utterance back (same rate as sent) with a transcript that gives its
// length. A function_call_output followed by response.create is answered the same way, with the
// tool output as the transcript.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Tests.Ai;

/// <summary>
/// Realtime voice socket for tests. Point VoiceLlmEndpointOptions.RealtimeUrl at <see cref="Url"/>
/// (any provider), open the endpoint and feed speech-level PCM into a conversation: the reply is
/// the same audio, spoken back.
/// </summary>
public sealed class RealtimeVoiceStandIn : IAsyncDisposable
{
    private readonly List<JsonObject> _received = new();
    private readonly List<string> _requestTargets = new();
    private WebApplication? _app;
    private Connection? _latest;

    /// <summary>Gets the socket address VoiceLlmEndpointOptions.RealtimeUrl takes.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Gets or sets the RMS (16-bit scale) above which an appended chunk counts as speech.</summary>
    public double SpeechRms { get; set; } = 200;

    /// <summary>Gets every client event received, in order (audio appends included).</summary>
    public IReadOnlyList<JsonObject> Received { get { lock (_received) return _received.ToList(); } }

    /// <summary>Gets "path?query | Authorization" of every socket opened, in order.</summary>
    public IReadOnlyList<string> Connections { get { lock (_requestTargets) return _requestTargets.ToList(); } }

    /// <summary>Raised after each client event is recorded.</summary>
    public event Action<JsonObject>? EventReceived;

    public static async Task<RealtimeVoiceStandIn> StartAsync()
    {
        var standIn = new RealtimeVoiceStandIn();
        var (app, address) = await LoopbackHost.StartAsync(a =>
        {
            a.UseWebSockets();
            a.Map("/v1/realtime", standIn.AcceptAsync);
        });
        standIn._app = app;
        standIn.Url = "ws" + address["http".Length..] + "/v1/realtime";
        return standIn;
    }

    /// <summary>Sends a server event (e.g. a function call) to the most recently opened socket.</summary>
    public Task SendEventAsync(JsonObject serverEvent) =>
        (_latest ?? throw new InvalidOperationException("No realtime socket is open")).SendAsync(serverEvent);

    private async Task AcceptAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        lock (_requestTargets)
            _requestTargets.Add($"{ctx.Request.Path}{ctx.Request.QueryString} | {ctx.Request.Headers.Authorization}");
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var connection = new Connection(this, socket);
        _latest = connection;
        await connection.RunAsync(ctx.RequestAborted);
    }

    private void Record(JsonObject clientEvent)
    {
        lock (_received) _received.Add(clientEvent);
        EventReceived?.Invoke(clientEvent);
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    private sealed class Connection(RealtimeVoiceStandIn owner, WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly MemoryStream _utterance = new();
        private byte[] _lastUtterance = [];
        private string? _toolOutput;
        private int _rate = 16000;
        private int _responses;

        public async Task RunAsync(CancellationToken ct)
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, ct);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (JsonNode.Parse(message.ToArray()) is JsonObject clientEvent)
                    {
                        owner.Record(clientEvent);
                        await HandleAsync(clientEvent);
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
        }

        private async Task HandleAsync(JsonObject clientEvent)
        {
            switch (clientEvent["type"]?.GetValue<string>())
            {
                case "session.update":
                    _rate = clientEvent["session"]?["audio"]?["input"]?["format"]?["rate"]?.GetValue<int>() ?? _rate;
                    await SendAsync(new JsonObject { ["type"] = "session.updated", ["session"] = clientEvent["session"]?.DeepClone() });
                    break;
                case "input_audio_buffer.append":
                    var pcm = Convert.FromBase64String(clientEvent["audio"]!.GetValue<string>());
                    if (Rms(pcm) >= owner.SpeechRms)
                    {
                        if (_utterance.Length == 0)
                            await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.speech_started" });
                        _utterance.Write(pcm);
                    }
                    else if (_utterance.Length > 0)
                    {
                        _lastUtterance = _utterance.ToArray();
                        _utterance.SetLength(0);
                        await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.speech_stopped" });
                        var ms = _lastUtterance.Length / 2 * 1000 / _rate;
                        await RespondAsync(_lastUtterance, $"Heard {ms} ms of speech.");
                    }
                    break;
                case "conversation.item.create":
                    if (clientEvent["item"]?["type"]?.GetValue<string>() == "function_call_output")
                        _toolOutput = clientEvent["item"]?["output"]?.GetValue<string>();
                    break;
                case "response.create":
                    await RespondAsync(_lastUtterance, _toolOutput ?? "");
                    break;
            }
        }

        private async Task RespondAsync(byte[] audio, string transcript)
        {
            var responseId = "resp_" + Interlocked.Increment(ref _responses);
            await SendAsync(new JsonObject { ["type"] = "response.created", ["response"] = new JsonObject { ["id"] = responseId } });
            // 100 ms per delta, as a live server streams it.
            var chunk = _rate / 10 * 2;
            for (var offset = 0; offset < audio.Length; offset += chunk)
            {
                await SendAsync(new JsonObject
                {
                    ["type"] = "response.output_audio.delta",
                    ["response_id"] = responseId,
                    ["delta"] = Convert.ToBase64String(audio, offset, Math.Min(chunk, audio.Length - offset)),
                });
            }
            await SendAsync(new JsonObject { ["type"] = "response.output_audio_transcript.done", ["response_id"] = responseId, ["transcript"] = transcript });
            await SendAsync(new JsonObject { ["type"] = "response.done", ["response"] = new JsonObject { ["id"] = responseId, ["status"] = "completed" } });
        }

        public async Task SendAsync(JsonObject serverEvent)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(serverEvent.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private static double Rms(byte[] pcm)
        {
            double sum = 0;
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                double s = BitConverter.ToInt16(pcm, i);
                sum += s * s;
            }
            return Math.Sqrt(sum / Math.Max(1, pcm.Length / 2));
        }
    }
}
