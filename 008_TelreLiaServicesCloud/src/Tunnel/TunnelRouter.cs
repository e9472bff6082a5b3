/*
 * Each public entry point tries the local socket first, then the shared presence row. A missing
 * row, a row naming this node, or a failed hop surfaces as TunnelOfflineException, so callers get
 * one offline signal. IsOnlineAsync checks in the same order but judges remote servers only by
 * heartbeat age. Hops use the named cloud-hop HttpClient and the tunnel JSON options for both the
 * request and the response.
 */
using System.Net.Http.Json;
using TelreLia.Services.Cloud.Data.Model;
using Microsoft.Extensions.Logging;

namespace TelreLia.Services.Cloud.Tunnel;

/// <summary>
/// Routes cloud-originated mint / RPC commands across tunnel shards.
///
/// If the target server's tunnel socket lives on the *local* node, the router
/// talks to the in-process <see cref="ITunnelConnectionRegistry"/> directly.
/// Otherwise it falls back to the cross-node hop: look up <see cref="ConnectedServer"/>,
/// resolve the owner's <see cref="ConnectedServer.InternalBaseUrl"/>, and POST the same
/// command to its <c>/internal/v1/tunnel/{id}/...</c> endpoint. The owning
/// node answers locally; we just forward the response back.
/// </summary>
public sealed class TunnelRouter : ITunnelRouter
{
    private readonly ITunnelConnectionRegistry _registry;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TunnelRouter> _logger;

    public TunnelRouter(
        ITunnelConnectionRegistry registry,
        IHttpClientFactory httpClientFactory,
        ILogger<TunnelRouter> logger)
    {
        _registry = registry;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<bool> IsOnlineAsync(string serverKeyId, CancellationToken ct = default)
    {
        // A local entry counts only while IsConnected is true. A registered but disconnected
        // socket falls through to the presence check.
        if (_registry.TryGetLocal(serverKeyId, out var local) && local is { IsConnected: true })
        {
            return true;
        }

        var presence = await _registry.GetPresenceAsync(serverKeyId, ct);
        // A server counts as online when its last heartbeat is younger than
        // TunnelPresence.OnlineWindow (60 s). A heartbeat 45 s old passes; one 61 s old does not.
        // The presence row's node id is not checked here.
        return presence is not null
               && (DateTimeOffset.UtcNow - presence.LastHeartbeat) < TunnelPresence.OnlineWindow;
    }

    public async Task<HttpProxyResponse> HttpProxyAsync(
        string serverKeyId,
        HttpProxyRequest request,
        CancellationToken ct = default)
    {
        // A local socket that is present but not connected falls through to the presence lookup.
        if (_registry.TryGetLocal(serverKeyId, out var local) && local is { IsConnected: true })
        {
            return await local.HttpProxyAsync(request, ct);
        }

        var presence = await _registry.GetPresenceAsync(serverKeyId, ct)
                       ?? throw new TunnelOfflineException(serverKeyId);
        if (string.Equals(presence.NodeId, _registry.NodeId, StringComparison.Ordinal))
        {
            // Stale presence pointing at this node with no local socket.
            throw new TunnelOfflineException(serverKeyId);
        }

        return await HopHttpProxyAsync(presence, request, ct);
    }

    public async Task<TunnelFrame> RpcAsync(
        string serverKeyId,
        string method,
        System.Text.Json.JsonElement args,
        CancellationToken ct = default)
    {
        if (_registry.TryGetLocal(serverKeyId, out var local) && local is { IsConnected: true })
        {
            // On the local path the connection's reply frame is returned directly, with no hop.
            return await local.RequestRpcAsync(method, args, null, ct);
        }

        var presence = await _registry.GetPresenceAsync(serverKeyId, ct)
                       ?? throw new TunnelOfflineException(serverKeyId);
        // Same rule as in HttpProxyAsync: a presence row naming this node without a live local
        // socket is treated as offline.
        if (string.Equals(presence.NodeId, _registry.NodeId, StringComparison.Ordinal))
        {
            throw new TunnelOfflineException(serverKeyId);
        }

        return await HopRpcAsync(presence, method, args, ct);
    }

    private async Task<HttpProxyResponse> HopHttpProxyAsync(
        ConnectedServer presence,
        HttpProxyRequest request,
        CancellationToken ct)
    {
        var http = _httpClientFactory.CreateClient("cloud-hop");
        // Trimming the trailing slash keeps a base URL that ends in '/' from producing a doubled
        // slash before internal.
        var url = presence.InternalBaseUrl.TrimEnd('/')
                  + "/internal/v1/tunnel/"
                  + presence.ServerKeyId
                  + "/http-proxy";

        _logger.LogDebug("Hopping HttpProxy for {ServerKeyId} to {Url}", presence.ServerKeyId, url);
        try
        {
            var resp = await http.PostAsJsonAsync(url, request, TunnelJson.Options, ct);
            // 404 and 503 from the owning node become TunnelOfflineException, which the first
            // catch rethrows without logging.
            if (resp.StatusCode is System.Net.HttpStatusCode.NotFound
                or System.Net.HttpStatusCode.ServiceUnavailable)
            {
                throw new TunnelOfflineException(presence.ServerKeyId);
            }

            // Any other non-success status throws HttpRequestException, which the catch below logs
            // and turns into TunnelOfflineException.
            resp.EnsureSuccessStatusCode();
            // A JSON null body raises InvalidOperationException. No catch here handles it, so it
            // reaches the caller as is.
            var payload = await resp.Content.ReadFromJsonAsync<HttpProxyResponse>(TunnelJson.Options, ct)
                          ?? throw new InvalidOperationException("Empty hop response");
            // No raw payload is passed, so for an out-of-range status the 502 error text can only
            // come from the decoded body.
            return HttpProxyResponse.EnsureValid(payload);
        }
        catch (TunnelOfflineException)
        {
            throw;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "HttpProxy hop failed for {ServerKeyId} → {Url}", presence.ServerKeyId, url);
            throw new TunnelOfflineException(presence.ServerKeyId);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not canceled, which is logged as a timeout.
            // Cancellation by the caller propagates unchanged.
            _logger.LogWarning(ex, "HttpProxy hop timed out for {ServerKeyId} → {Url}", presence.ServerKeyId, url);
            throw new TunnelOfflineException(presence.ServerKeyId);
        }
    }

    private async Task<TunnelFrame> HopRpcAsync(
        ConnectedServer presence,
        string method,
        System.Text.Json.JsonElement args,
        CancellationToken ct)
    {
        var http = _httpClientFactory.CreateClient("cloud-hop");
        var url = presence.InternalBaseUrl.TrimEnd('/')
                  + "/internal/v1/tunnel/"
                  + presence.ServerKeyId
                  + "/rpc";

        // Serialized as a JSON object with camelCase method and args properties.
        var hopRequest = new { method, args };
        try
        {
            var resp = await http.PostAsJsonAsync(url, hopRequest, TunnelJson.Options, ct);
            if (resp.StatusCode is System.Net.HttpStatusCode.NotFound
                or System.Net.HttpStatusCode.ServiceUnavailable)
            {
                throw new TunnelOfflineException(presence.ServerKeyId);
            }

            resp.EnsureSuccessStatusCode();
            var frame = await resp.Content.ReadFromJsonAsync<TunnelFrame>(TunnelJson.Options, ct);
            // The owner's reply frame is returned as received. A JSON null body throws
            // InvalidOperationException.
            return frame ?? throw new InvalidOperationException("Empty hop RPC response");
        }
        catch (TunnelOfflineException)
        {
            throw;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "RPC hop failed for {ServerKeyId} → {Url}", presence.ServerKeyId, url);
            // Transport failures, and non-success statuses other than 404 and 503, end up here as
            // offline.
            throw new TunnelOfflineException(presence.ServerKeyId);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "RPC hop timed out for {ServerKeyId} → {Url}", presence.ServerKeyId, url);
            throw new TunnelOfflineException(presence.ServerKeyId);
        }
    }
}

/// <summary>
/// The router throws this for each offline outcome, carrying the server key id the call asked
/// about.
/// </summary>
public sealed class TunnelOfflineException : Exception
{
    public TunnelOfflineException(string serverKeyId)
        : base($"Server '{serverKeyId}' is not connected to the cloud")
    {
        ServerKeyId = serverKeyId;
    }

    public string ServerKeyId { get; }
}
