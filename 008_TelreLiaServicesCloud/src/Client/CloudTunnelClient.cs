using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Settings;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Services.Cloud.Client;

/// <summary>
/// This server's side of the cloud tunnel: a WebSocket to the cloud's <c>/tunnel</c> endpoint,
/// authenticated by the server key. It says hello, heartbeats, answers the cloud's HttpProxy
/// requests by relaying them to this server's own HTTP port, and sends state changes as
/// StateChanged notifications. While the cloud is off or has no server key it rechecks the
/// options every 5 s; after a drop it connects again after 5 s.
/// </summary>
public sealed class CloudTunnelClient : BackgroundService, ICloudReconnectable
{
    /// <summary>Name of the HttpClient that relays HttpProxy requests to this server.</summary>
    public const string LoopbackClientName = "cloud-tunnel-loopback";

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly IOnPremCloudOptionsSource _options;
    private readonly CloudTunnelSessionTrust _trust;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CloudTunnelClient> _logger;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly object _gate = new();
    private Session? _session;

    public CloudTunnelClient(
        IOnPremCloudOptionsSource options,
        CloudTunnelSessionTrust trust,
        IHttpClientFactory httpClientFactory,
        ILogger<CloudTunnelClient> logger)
    {
        _options = options;
        _trust = trust;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Sends a StateChanged notification (resource <paramref name="type"/>, <paramref name="id"/>,
    /// <paramref name="data"/> as the payload) while a session is up; the reply is not awaited.
    /// Without a session, or when sending fails, the change is dropped.
    /// </summary>
    public async Task BroadcastAsync(string type, string id, object? data)
    {
        Session? session;
        lock (_gate) session = _session;
        if (session is null || !_trust.HasSession)
        {
            return;
        }

        try
        {
            var notify = new StateChangedNotify
            {
                Resource = type,
                Id = id,
                Payload = data is null ? null : JsonSerializer.SerializeToElement(data, TunnelJson.Options),
            };
            await session.SendAsync(new TunnelFrame
            {
                Channel = TunnelChannelType.Rpc,
                Kind = TunnelMessageKind.RpcRequest,
                Id = Guid.NewGuid().ToString("N"),
                Payload = TunnelJson.ToElement(new { method = TunnelRpcMethods.StateChanged, payload = notify }),
            }, session.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "StateChanged {Type}/{Id} was not sent to the cloud", type, id);
        }
    }

    /// <summary>Drops the current tunnel (if any) and connects again at once with the options as they are now.</summary>
    public Task ReconnectAsync(CancellationToken ct)
    {
        _logger.LogInformation("Cloud tunnel reconnect requested");
        lock (_gate) _session?.Cancel();
        Wake();
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var loggedDisabled = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            var options = _options.Current;
            if (!options.Enabled || string.IsNullOrWhiteSpace(options.ServerKey) || string.IsNullOrWhiteSpace(options.Url))
            {
                if (!loggedDisabled)
                {
                    _logger.LogDebug("Cloud tunnel is off (not enabled or no server key); rechecking every {Delay}", RetryDelay);
                    loggedDisabled = true;
                }
                await WaitAsync(stoppingToken).ConfigureAwait(false);
                continue;
            }

            loggedDisabled = false;
            await RunSessionAsync(options, stoppingToken).ConfigureAwait(false);
            await WaitAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>Connects, says hello and serves the tunnel until it drops, is replaced or the host stops.</summary>
    private async Task RunSessionAsync(OnPremCloudOptions options, CancellationToken stoppingToken)
    {
        var tunnelUri = TunnelUri(options.Url);
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + options.ServerKey);
        using var session = new Session(socket, options, stoppingToken);
        lock (_gate) _session = session;
        var connected = false;
        try
        {
            await socket.ConnectAsync(tunnelUri, session.Token).ConfigureAwait(false);
            connected = true;
            _logger.LogInformation("Cloud tunnel connected to {Uri}", tunnelUri);

            await session.SendAsync(new TunnelFrame
            {
                Channel = TunnelChannelType.Control,
                Kind = TunnelMessageKind.Hello,
                Payload = TunnelJson.ToElement(new TunnelHello
                {
                    TelreLiaVersion = (Assembly.GetEntryAssembly() ?? typeof(CloudTunnelClient).Assembly)
                        .GetName().Version?.ToString() ?? "1.0.0",
                    Hostname = Environment.MachineName,
                    ShowId = options.ShowId,
                    ShowName = options.ShowName,
                    Capabilities = [TunnelRpcMethods.HttpProxy],
                    LiveKitPort = options.LiveKitPort,
                    LiveKitTcpPort = options.LiveKitTcpPort,
                    McpBearerToken = options.McpBearerToken,
                    LoopbackBaseUrl = options.LoopbackBaseUrl,
                }),
            }, session.Token).ConfigureAwait(false);

            var receive = ReceiveLoopAsync(session);
            var heartbeat = HeartbeatLoopAsync(session);
            await Task.WhenAny(receive, heartbeat).ConfigureAwait(false);
            session.Cancel();
            await Task.WhenAll(receive, heartbeat).ConfigureAwait(false);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            if (!session.Token.IsCancellationRequested)
            {
                _logger.LogWarning("Cloud tunnel to {Uri} failed: {Message}", tunnelUri, ex.Message);
            }
        }
        catch (Exception) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_gate)
            {
                if (ReferenceEquals(_session, session))
                {
                    _session = null;
                }
            }
            _trust.Clear();
            await CloseQuietlyAsync(socket).ConfigureAwait(false);
            if (connected)
            {
                _logger.LogInformation("Cloud tunnel to {Uri} closed", tunnelUri);
            }
        }
    }

    private async Task ReceiveLoopAsync(Session session)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (!session.Token.IsCancellationRequested && session.Socket.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await session.Socket.ReceiveAsync(buffer, session.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                TunnelFrame frame;
                try
                {
                    frame = TunnelJson.DeserializeFrame(ms.ToArray());
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                {
                    _logger.LogWarning(ex, "Invalid frame from the cloud tunnel");
                    continue;
                }

                HandleFrame(session, frame);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
        {
            if (!session.Token.IsCancellationRequested)
            {
                _logger.LogInformation("Cloud tunnel dropped: {Message}", ex.Message);
            }
        }
    }

    private void HandleFrame(Session session, TunnelFrame frame)
    {
        switch (frame.Kind)
        {
            case TunnelMessageKind.HelloAck:
                var ack = TunnelJson.DeserializePayload<TunnelHelloAck>(frame.Payload);
                if (!string.IsNullOrWhiteSpace(ack?.SessionId) && !string.IsNullOrWhiteSpace(ack.CloudSessionPublicKeyPem))
                {
                    _trust.Establish(ack.SessionId, ack.CloudSessionPublicKeyPem);
                    _logger.LogInformation("Cloud tunnel session {SessionId} established", ack.SessionId);
                }
                break;

            case TunnelMessageKind.RpcRequest:
                // Answered off the receive loop, so a slow relay does not hold up other frames.
                _ = Task.Run(() => AnswerRpcAsync(session, frame));
                break;

            case TunnelMessageKind.Error:
                _logger.LogWarning("Cloud tunnel error: {Payload}", frame.Payload?.GetRawText());
                break;
        }
    }

    private async Task AnswerRpcAsync(Session session, TunnelFrame frame)
    {
        object reply;
        var method = "";
        try
        {
            JsonElement args = default;
            if (frame.Payload is { ValueKind: JsonValueKind.Object } p)
            {
                method = p.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
                if (p.TryGetProperty("payload", out var a))
                {
                    args = a;
                }
            }

            reply = method == TunnelRpcMethods.HttpProxy
                ? await RelayHttpAsync(session.Options, TunnelJson.DeserializePayload<HttpProxyRequest>(args) ?? new HttpProxyRequest(), session.Token).ConfigureAwait(false)
                : new { error = "Unsupported method '" + method + "'" };
        }
        catch (Exception ex) when (!session.Token.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Tunnel request {Method} failed", method);
            reply = new { error = ex.Message };
        }

        try
        {
            await session.SendAsync(new TunnelFrame
            {
                Channel = TunnelChannelType.Rpc,
                Kind = TunnelMessageKind.RpcResponse,
                Id = frame.Id,
                Payload = TunnelJson.ToElement(reply),
            }, session.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Reply to tunnel request {Method} was not sent", method);
        }
    }

    /// <summary>Sends the proxied request to LoopbackBaseUrl + path and returns the response whole.</summary>
    private static readonly HashSet<string> HopByHopHeaders =
        new(["Transfer-Encoding", "Connection", "Keep-Alive"], StringComparer.OrdinalIgnoreCase);

    private async Task<HttpProxyResponse> RelayHttpAsync(OnPremCloudOptions options, HttpProxyRequest request, CancellationToken ct)
    {
        var uri = new Uri(options.LoopbackBaseUrl.TrimEnd('/') + "/" + request.Path.TrimStart('/'));
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), uri);
        if (!string.IsNullOrEmpty(request.BodyBase64))
        {
            message.Content = new ByteArrayContent(Convert.FromBase64String(request.BodyBase64));
        }
        foreach (var (name, value) in request.Headers ?? [])
        {
            if (!message.Headers.TryAddWithoutValidation(name, value))
            {
                message.Content?.Headers.TryAddWithoutValidation(name, value);
            }
        }

        var http = _httpClientFactory.CreateClient(LoopbackClientName);
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers.Concat(response.Content.Headers))
        {
            // The body goes back whole, so the loopback connection's own framing headers don't apply to it.
            if (HopByHopHeaders.Contains(header.Key)) continue;
            headers[header.Key] = string.Join(", ", header.Value);
        }

        return new HttpProxyResponse
        {
            StatusCode = (int)response.StatusCode,
            Headers = headers,
            BodyBase64 = body.Length > 0 ? Convert.ToBase64String(body) : null,
        };
    }

    private static async Task HeartbeatLoopAsync(Session session)
    {
        try
        {
            while (!session.Token.IsCancellationRequested)
            {
                await Task.Delay(TunnelPresence.HeartbeatInterval, session.Token).ConfigureAwait(false);
                await session.SendAsync(new TunnelFrame
                {
                    Channel = TunnelChannelType.Control,
                    Kind = TunnelMessageKind.Heartbeat,
                    Id = Guid.NewGuid().ToString("N"),
                }, session.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or InvalidOperationException)
        {
            // A failed heartbeat ends the session like a drop does.
        }
    }

    /// <summary>Waits the retry delay, or less when a reconnect is asked for.</summary>
    private async Task WaitAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _wake.WaitAsync(RetryDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Wake()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private static Uri TunnelUri(string url)
    {
        var builder = new UriBuilder(url.TrimEnd('/') + "/tunnel");
        builder.Scheme = builder.Scheme switch
        {
            "https" => "wss",
            "http" => "ws",
            _ => builder.Scheme,
        };
        return builder.Uri;
    }

    private static async Task CloseQuietlyAsync(ClientWebSocket socket)
    {
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
        {
            return;
        }
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
        {
        }
    }

    /// <summary>One connected tunnel: its socket, the options it was opened with, and its send lock.</summary>
    private sealed class Session : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public Session(ClientWebSocket socket, OnPremCloudOptions options, CancellationToken stoppingToken)
        {
            Socket = socket;
            Options = options;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            Token = _cts.Token;
        }

        public ClientWebSocket Socket { get; }
        public OnPremCloudOptions Options { get; }
        public CancellationToken Token { get; }

        public void Cancel()
        {
            try
            {
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>One frame at a time: a WebSocket allows a single send in flight.</summary>
        public async Task SendAsync(TunnelFrame frame, CancellationToken ct)
        {
            var bytes = TunnelJson.SerializeFrame(frame);
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Dispose()
        {
            _cts.Dispose();
            _sendLock.Dispose();
        }
    }
}
