using TelreLia.Services.Cloud.Data.Model;

namespace TelreLia.Services.Cloud.Tunnel;

/// <summary>
/// Discovery surface for tunnel presence.
/// Each cloud node keeps a local <see cref="TunnelConnection"/> registry keyed
/// by <c>ServerKeyId</c>, plus a stored presence row per server so any node can
/// find where a server's tunnel lives.
/// </summary>
public interface ITunnelConnectionRegistry
{
    /// <summary>Local node identity.</summary>
    string NodeId { get; }

    /// <summary>Internal base URL other nodes use to reach this one.</summary>
    string InternalBaseUrl { get; }

    // ---- Local registry ---------------------------------------------------

    void RegisterLocal(TunnelConnection connection);
    /// <summary>
    /// This touches only this node's map. The stored presence row is dropped separately through
    /// ClearPresenceAsync.
    /// </summary>
    void UnregisterLocal(string serverKeyId);
    /// <summary>
    /// This succeeds only for tunnels held on this node. A false result does not mean the server is
    /// offline, because its presence row may place the tunnel on another node.
    /// </summary>
    bool TryGetLocal(string serverKeyId, out TunnelConnection connection);

    // ---- Presence ---------------------------------------------------------

    /// <summary>Direct lookup of the presence row for this ServerKeyId.</summary>
    Task<ConnectedServer?> GetPresenceAsync(string serverKeyId, CancellationToken ct = default);

    /// <summary>Write or refresh the presence row for a tunnel this node owns.</summary>
    Task UpsertPresenceAsync(TunnelConnection connection, CancellationToken ct = default);

    /// <summary>Refresh the heartbeat of the presence row.</summary>
    Task TouchPresenceHeartbeatAsync(string serverKeyId, CancellationToken ct = default);

    /// <summary>Drop the presence row.</summary>
    Task ClearPresenceAsync(string serverKeyId, CancellationToken ct = default);
}
