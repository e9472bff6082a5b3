/*
 * Routes calls for a server key to that key's live tunnel connection, taken from the registry.
 * HTTP proxy calls go over the tunnel when one is connected; otherwise a key of Developer type is
 * served by a direct HTTP executor, and any other case raises TunnelOfflineException. WebSocket
 * relays open a stream on the connection, forward client frames on a background pump and yield
 * frames read back from the stream pipe until that pipe completes.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Services.Cloud.Tunnel;

public interface ITunnelRouter
{
    bool IsOnline(string serverKeyId);
    Task<TunnelConnection?> GetOnlineConnectionAsync(string serverKeyId, CancellationToken ct = default);
    Task<HttpProxyResponse> HttpProxyAsync(string serverKeyId, HttpProxyRequest request, CancellationToken ct = default);
    IAsyncEnumerable<TunnelFrame> VsinkWsAsync(
        string serverKeyId,
        string vsinkConnectionId,
        string token,
        IAsyncEnumerable<TunnelFrame> clientFrames,
        CancellationToken ct);
}

public sealed class TunnelRouter : ITunnelRouter
{
    private readonly ITunnelConnectionRegistry _registry;
    private readonly ServerKeyDataProvider _serverKeys;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TunnelRouter> _logger;

    public TunnelRouter(
        ITunnelConnectionRegistry registry,
        ServerKeyDataProvider serverKeys,
        IHttpClientFactory httpClientFactory,
        ILogger<TunnelRouter> logger)
    {
        _registry = registry;
        _serverKeys = serverKeys;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public bool IsOnline(string serverKeyId) => _registry.IsOnline(serverKeyId);

    /// <summary>
    /// Wraps the synchronous registry lookup in an already completed task; the result is null when
    /// no connected entry exists.
    /// </summary>
    public Task<TunnelConnection?> GetOnlineConnectionAsync(string serverKeyId, CancellationToken ct = default)
        => Task.FromResult(_registry.TryGetConnected(serverKeyId, out var connection) ? connection : null);

    public async Task<HttpProxyResponse> HttpProxyAsync(
        string serverKeyId,
        HttpProxyRequest request,
        CancellationToken ct = default)
    {
        // The extra null check also covers a registry that reports success with a null connection.
        if (_registry.TryGetConnected(serverKeyId, out var connection) && connection != null)
            return await connection.HttpProxyAsync(request, ct).ConfigureAwait(false);

        // Offline fallback: an unknown key (null) and every non-Developer key fall through to the
        // throw.
        var key = await _serverKeys.GetByIdAsync(serverKeyId, ct).ConfigureAwait(false);
        if (key?.Type == ServerKeyType.Developer)
            return await TunnelHttpProxyExecutor.ExecuteAsync(_httpClientFactory, request, ct).ConfigureAwait(false);

        throw new TunnelOfflineException(serverKeyId);
    }

    /// <summary>
    /// Runs as an async iterator, so nothing, not even the offline check, happens until the caller
    /// starts enumerating.
    /// </summary>
    public async IAsyncEnumerable<TunnelFrame> VsinkWsAsync(
        string serverKeyId,
        string vsinkConnectionId,
        string token,
        IAsyncEnumerable<TunnelFrame> clientFrames,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var connection = await GetOnlineConnectionAsync(serverKeyId, ct).ConfigureAwait(false)
            ?? throw new TunnelOfflineException(serverKeyId);

        var streamId = IdPrefix.Create("vws");
        // The pipe is registered before StreamOpen is sent, so StreamData frames that arrive right
        // after the open already find it in the connection's stream table.
        var pipe = connection.OpenLocalStream(streamId);
        await connection.SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Stream,
            Kind = TunnelMessageKind.StreamOpen,
            StreamId = streamId,
            Payload = TunnelJson.ToElement(new
            {
                kind = "vsink-ws",
                vsinkConnectionId,
                token
            })
        }, ct).ConfigureAwait(false);

        // The linked source lets the pump be stopped when remote output ends, while the caller's
        // token still stops it as well.
        using var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pumpToken = pumpCts.Token;
        try
        {
            // Runs alongside the read loop below; each client frame is serialized to JSON,
            // base64-encoded and sent as StreamData on this stream id.
            var pump = Task.Run(async () =>
            {
                await foreach (var clientFrame in clientFrames.WithCancellation(pumpToken).ConfigureAwait(false))
                {
                    // Single outbound stream pipe per WebSocket client.
                    await connection.SendAsync(new TunnelFrame
                    {
                        Channel = TunnelChannelType.Stream,
                        Kind = TunnelMessageKind.StreamData,
                        StreamId = streamId,
                        Payload = TunnelJson.ToElement(new StreamDataPayload
                        {
                            DataBase64 = Convert.ToBase64String(
                                JsonSerializer.SerializeToUtf8Bytes(clientFrame, TunnelJson.Options))
                        })
                    }, pumpToken).ConfigureAwait(false);
                }
            }, pumpToken);

            // Ends when the pipe completes: on StreamClose or StreamError, on CloseStream, or when
            // the connection's receive loop exits. Frames that deserialize to null are skipped.
            await foreach (var data in pipe.ReadAllAsync(ct).ConfigureAwait(false))
            {
                var frame = JsonSerializer.Deserialize<TunnelFrame>(data, TunnelJson.Options);
                if (frame != null)
                    yield return frame;
            }

            // Stops the pump once remote output has ended. Its cancellation is swallowed unless
            // the caller's token was cancelled; any other pump failure, such as a send on a closed
            // socket, surfaces to the consumer here.
            pumpCts.Cancel();
            try
            {
                await pump.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }
        finally
        {
            // Also runs when the consumer stops early or an exception escapes, so the pump is
            // stopped and the pipe is removed and completed.
            pumpCts.Cancel();
            connection.CloseStream(streamId);
        }
    }
}
