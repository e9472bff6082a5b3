using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Resolves the LiveKit server a WebRTC endpoint uses: an open <c>webrtc-server</c> endpoint on this node, or one
/// configured for another cluster node (reached at that member's address with this node's token service).
/// </summary>
public static class WebRtcSfuAccess
{
    public const string ProviderType = "webrtc-server";
    public const string DefaultServerId = "webrtc-server-intercom-default";

    /// <summary>Reads the endpoint config store (for servers of other nodes).</summary>
    public static Func<IEndpointConfigStore?>? ConfigStoreAccessor { get; set; }

    /// <summary>Reads the shared token service (for servers of other nodes).</summary>
    public static Func<LiveKitTokenService?>? LocalTokensAccessor { get; set; }

    /// <summary>Reads the logger resolution notes go to.</summary>
    public static Func<ILogger?>? LoggerAccessor { get; set; }

    /// <summary>The server named <paramref name="serverId"/> (or the first one when blank); null when none is reachable.</summary>
    public static async Task<WebRtcSfuSession?> ResolveAsync(string? serverId, IEndpointRegistry registry, CancellationToken ct = default)
    {
        WebRtcServerEndpoint? local = null;
        if (!string.IsNullOrWhiteSpace(serverId))
            local = registry.GetById(serverId) as WebRtcServerEndpoint;
        else
            local = registry.GetByProvider(ProviderType).OfType<WebRtcServerEndpoint>().FirstOrDefault()
                    ?? registry.GetById(DefaultServerId) as WebRtcServerEndpoint;
        if (local is not null && WebRtcSidecarUrl.IsLocalNode(local.AssignedNodeId))
            return new WebRtcSfuSession($"ws://127.0.0.1:{local.HttpPort}", local.Tokens, local);

        var store = ConfigStoreAccessor?.Invoke();
        var tokens = LocalTokensAccessor?.Invoke();
        if (store is null || tokens is null || string.IsNullOrWhiteSpace(serverId)) return null;
        var config = (await store.LoadAllAsync()).FirstOrDefault(c =>
            c.ProviderType == ProviderType && string.Equals(c.Id, serverId, StringComparison.Ordinal));
        if (config is null || WebRtcSidecarUrl.IsLocalNode(config.AssignedNodeId)) return null;
        var port = config.Properties.TryGetValue("httpPort", out var raw) && int.TryParse(raw, out var parsed) ? parsed : 7880;
        var url = WebRtcSidecarUrl.For(config.AssignedNodeId, port);
        if (url is null)
        {
            LoggerAccessor?.Invoke()?.LogDebug("WebRTC server '{Id}' runs on node {Node}, whose address is unknown", serverId, config.AssignedNodeId);
            return null;
        }
        return new WebRtcSfuSession(url, tokens, null);
    }
}
