using System.Text.Json;

namespace TelreLia.Services.Cloud.Tunnel;

/// <summary>
/// High-level surface for sending requests to an on-prem server over its
/// tunnel, without the caller knowing where the tunnel lives.
/// </summary>
public interface ITunnelRouter
{
    /// <summary>
    /// Forward <paramref name="request"/> through the tunnel as an HTTP proxy
    /// request and return the HTTP response.
    /// </summary>
    Task<HttpProxyResponse> HttpProxyAsync(string serverKeyId, HttpProxyRequest request, CancellationToken ct = default);

    /// <summary>
    /// Send a request frame for <paramref name="method"/> and return the
    /// response frame.
    /// </summary>
    Task<TunnelFrame> RpcAsync(string serverKeyId, string method, JsonElement args, CancellationToken ct = default);

    /// <summary>Reachability probe.</summary>
    Task<bool> IsOnlineAsync(string serverKeyId, CancellationToken ct = default);
}
