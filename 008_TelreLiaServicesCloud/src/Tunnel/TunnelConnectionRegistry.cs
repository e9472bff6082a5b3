/*
 * Keeps the tunnel sockets this node holds in an in-memory map keyed by server key id, and mirrors
 * them into shared presence rows that record the owning node and its internal URL. RegisterLocal
 * replaces any earlier socket for the same key and hooks the new socket's Disconnected event.
 * UpsertPresenceAsync writes the presence row and then refreshes the server key record.
 * ClearPresenceAsync deletes presence only when this node owns the row. Disposal and presence
 * cleanup started on removal are not awaited by the caller.
 */
using System.Collections.Concurrent;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TelreLia.Services.Cloud.Tunnel;

public sealed class TunnelConnectionRegistry : ITunnelConnectionRegistry
{
    /// <summary>
    /// Keys compare ordinally, so ids that differ only by case are separate entries, and each key
    /// holds at most one connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, TunnelConnection> _local = new(StringComparer.Ordinal);
    private readonly CloudNodeOptions _node;
    private readonly ConnectedServerDataProvider _presence;
    private readonly ServerKeyDataProvider _keys;
    private readonly ILogger<TunnelConnectionRegistry> _logger;

    public TunnelConnectionRegistry(
        ConnectedServerDataProvider presence,
        ServerKeyDataProvider keys,
        IOptions<CloudNodeOptions> node,
        ILogger<TunnelConnectionRegistry> logger)
    {
        _presence = presence;
        _keys = keys;
        _node = node.Value;
        _logger = logger;
    }

    public string NodeId => _node.NodeId;
    public string InternalBaseUrl => _node.InternalBaseUrl;

    public void RegisterLocal(TunnelConnection connection)
    {
        // A second connection for the same key evicts the first. The old socket's disposal is
        // started but not awaited, and the new entry is stored right after.
        if (_local.TryRemove(connection.ServerKeyId, out var previous))
        {
            _ = previous.DisposeAsync();
        }

        _local[connection.ServerKeyId] = connection;
        // The handler removes only this instance, so a late Disconnected from a replaced socket
        // leaves its newer replacement and its presence alone.
        connection.Disconnected += c =>
        {
            if (_local.TryRemove(new KeyValuePair<string, TunnelConnection>(c.ServerKeyId, c)))
            {
                _ = c.DisposeAsync();
                _ = ClearPresenceAsync(c.ServerKeyId);
            }
        };
    }

    public void UnregisterLocal(string serverKeyId)
    {
        // Removes whatever connection holds the key, not a specific instance. A missing key does
        // nothing, and presence is left untouched in that case too.
        if (_local.TryRemove(serverKeyId, out var connection))
        {
            _ = connection.DisposeAsync();
            _ = ClearPresenceAsync(serverKeyId);
        }
    }

    public bool TryGetLocal(string serverKeyId, out TunnelConnection? connection) =>
        _local.TryGetValue(serverKeyId, out connection);

    public Task<ConnectedServer?> GetPresenceAsync(string serverKeyId, CancellationToken ct = default) =>
        _presence.FindByServerKeyIdAsync(serverKeyId, ct);

    public async Task UpsertPresenceAsync(TunnelConnection connection, CancellationToken ct = default)
    {
        var hello = connection.Hello;
        // The row id equals the server key id, so each key has a single presence row that the
        // upsert overwrites. A null hello stores empty hostname, version and capabilities, and
        // null show and port fields. Both timestamps are set to now.
        var presence = new ConnectedServer
        {
            Id = connection.ServerKeyId,
            ServerKeyId = connection.ServerKeyId,
            NodeId = NodeId,
            InternalBaseUrl = InternalBaseUrl,
            Hostname = hello?.Hostname ?? "",
            TelreLiaVersion = hello?.TelreLiaVersion ?? "",
            Capabilities = hello?.Capabilities ?? Array.Empty<string>(),
            LiveKitPort = hello?.LiveKitPort,
            LiveKitTcpPort = hello?.LiveKitTcpPort,
            ShowId = hello?.ShowId,
            ShowName = hello?.ShowName,
            LastSeenIp = connection.RemoteIp,
            SessionId = connection.SessionId,
            CloudSessionPublicKeyPem = connection.CloudSessionPublicKeyPem,
            CloudSessionPrivateKeyPem = connection.CloudSessionPrivateKeyPem,
            OnPremSessionPublicKeyPem = hello?.SessionPublicKeyPem,
            ConnectedAt = DateTimeOffset.UtcNow,
            LastHeartbeat = DateTimeOffset.UtcNow,
            Version = connection.Version,
        };

        await _presence.UpsertAsync(presence, ct);

        // Runs only after the presence write. When no server key record exists, the presence row
        // still stands. Each ?? keeps the stored value when the hello or IP lacks one, so a
        // reconnect without ShowName does not blank LastShowName.
        var serverKey = await _keys.GetByIdAsync(connection.ServerKeyId, ct);
        if (serverKey is not null)
        {
            serverKey.HasLinkedInstance = true;
            serverKey.LastShowName = hello?.ShowName ?? serverKey.LastShowName;
            serverKey.LastShowId = hello?.ShowId ?? serverKey.LastShowId;
            serverKey.LastHostname = hello?.Hostname ?? serverKey.LastHostname;
            serverKey.LastVersion = hello?.TelreLiaVersion ?? serverKey.LastVersion;
            serverKey.LastSeenIp = connection.RemoteIp ?? serverKey.LastSeenIp;
            serverKey.LastNodeId = NodeId;
            serverKey.LastSeenAt = DateTimeOffset.UtcNow;
            await _keys.ReplaceAsync(serverKey, ct);
        }

        _logger.LogInformation(
            "Registered tunnel presence for {ServerKeyId} on node {NodeId} session {SessionId}",
            connection.ServerKeyId, NodeId, connection.SessionId);
    }

    /// <summary>
    /// Passes this node's id and internal URL along with the key to the provider's heartbeat
    /// update.
    /// </summary>
    public Task TouchPresenceHeartbeatAsync(string serverKeyId, CancellationToken ct = default) =>
        _presence.TouchHeartbeatAsync(serverKeyId, NodeId, InternalBaseUrl, ct);

    public async Task ClearPresenceAsync(string serverKeyId, CancellationToken ct = default)
    {
        var presence = await _presence.FindByServerKeyIdAsync(serverKeyId, ct);
        // Deletes only a row owned by this node, so a server that has since attached to another
        // node keeps that node's presence. A missing row does nothing.
        if (presence is not null && presence.NodeId == NodeId)
        {
            await _presence.DeleteAsync(presence.Id, ct);
        }
    }
}
