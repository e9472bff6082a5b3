using System.Collections.Concurrent;
using System.Net;
using Google.Protobuf;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Cluster;

namespace TelreLia.Cluster.Transport;

/// <summary>
/// Cluster messaging as unary gRPC <c>Send</c> calls over HTTP/2 without TLS (h2c). Each message
/// carries this node's membership certificate, which the receiving node checks. Peers are learnt
/// from the join (the leader) and from the messages that arrive (the sender's address and port).
/// </summary>
public sealed class GrpcClusterTransport : IClusterTransport, IDisposable
{
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);

    private readonly ClusterOptions _options;
    private readonly ILogger<GrpcClusterTransport> _logger;
    private readonly ConcurrentDictionary<string, ClusterMember> _peers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, GrpcChannel> _channels = new(StringComparer.Ordinal);

    public GrpcClusterTransport(ClusterOptions options, ShowNodeInfo thisNode, ILogger<GrpcClusterTransport> logger)
    {
        _options = options;
        ThisNode = thisNode;
        _logger = logger;
    }

    public ShowNodeInfo ThisNode { get; }

    /// <summary>True while this node is the cluster's Master.</summary>
    public bool IsLeader => ThisNode.Role == ClusterRole.Master;

    /// <summary>The membership certificate sent with every message; null outside a cluster.</summary>
    public string? CertificatePem { get; set; }

    /// <summary>This node (at its gRPC endpoint) followed by the peers it can reach.</summary>
    public IReadOnlyList<ClusterMember> Members
    {
        get
        {
            var self = new ClusterMember
            {
                NodeId = ThisNode.NodeId,
                Hostname = ThisNode.Hostname,
                Address = _options.LocalEndpoint.Host,
                Port = _options.LocalEndpoint.Port,
                Role = ThisNode.Role,
                Version = ThisNode.Version,
                IsHealthy = ThisNode.IsHealthy,
            };
            return [self, .. _peers.Values.OrderBy(p => p.NodeId, StringComparer.Ordinal)];
        }
    }

    public event EventHandler<ClusterMessageEventArgs>? MessageReceived;

    /// <summary>Adds or replaces a peer reachable at <paramref name="address"/>:<paramref name="port"/>.</summary>
    public void SetPeer(string nodeId, string hostname, string address, int port, ClusterRole role)
    {
        _peers[nodeId] = new ClusterMember
        {
            NodeId = nodeId,
            Hostname = hostname,
            Address = address,
            Port = port,
            Role = role,
        };
    }

    /// <summary>The peer record of <paramref name="nodeId"/>, or null when it is not known.</summary>
    public ClusterMember? GetPeer(string nodeId) => _peers.GetValueOrDefault(nodeId);

    /// <summary>Forgets one peer.</summary>
    public void RemovePeer(string nodeId) => _peers.TryRemove(nodeId, out _);

    /// <summary>Forgets every peer (leaving the cluster).</summary>
    public void ClearPeers() => _peers.Clear();

    /// <summary>
    /// Sends one message to a known peer; false when the peer is unknown, unreachable or refuses
    /// the message.
    /// </summary>
    public async Task<bool> SendAsync(string targetNodeId, string topic, byte[] payload, CancellationToken ct = default)
    {
        if (!_peers.TryGetValue(targetNodeId, out var peer))
        {
            return false;
        }

        var envelope = new ClusterEnvelope
        {
            FromNodeId = ThisNode.NodeId,
            FromPort = _options.LocalEndpoint.Port,
            Topic = topic,
            Payload = ByteString.CopyFrom(payload),
            CertificatePem = CertificatePem ?? string.Empty,
        };

        try
        {
            var client = new ClusterComm.ClusterCommClient(ChannelFor(peer.Address, peer.Port));
            var ack = await client.SendAsync(
                envelope,
                deadline: DateTime.UtcNow.Add(SendTimeout),
                cancellationToken: ct).ConfigureAwait(false);
            if (!ack.Ok)
            {
                _logger.LogWarning("Cluster node {NodeId} refused {Topic}: {Error}", targetNodeId, topic, ack.Error);
            }
            return ack.Ok;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Cluster send of {Topic} to {NodeId} at {Address}:{Port} failed",
                topic, targetNodeId, peer.Address, peer.Port);
            return false;
        }
    }

    /// <summary>
    /// Hands a message that <see cref="ClusterCommGrpcService"/> accepted to the subscribers, after
    /// recording the sender at the address it called from and the gRPC port it named.
    /// </summary>
    public void Deliver(string fromNodeId, IPAddress? remoteAddress, int fromPort, string topic, byte[] payload)
    {
        if (remoteAddress is not null && fromPort > 0)
        {
            var address = (remoteAddress.IsIPv4MappedToIPv6 ? remoteAddress.MapToIPv4() : remoteAddress).ToString();
            var known = _peers.GetValueOrDefault(fromNodeId);
            _peers[fromNodeId] = new ClusterMember
            {
                NodeId = fromNodeId,
                Hostname = known?.Hostname ?? address,
                Address = address,
                Port = fromPort,
                // Only the Master and its Clients exchange messages, so an unknown sender has the other role.
                Role = known?.Role ?? (IsLeader ? ClusterRole.Client : ClusterRole.Master),
            };
        }

        MessageReceived?.Invoke(this, new ClusterMessageEventArgs
        {
            FromNodeId = fromNodeId,
            Topic = topic,
            Payload = payload,
        });
    }

    private GrpcChannel ChannelFor(string address, int port)
    {
        var uri = new UriBuilder(Uri.UriSchemeHttp, address, port).Uri;
        return _channels.GetOrAdd(uri.ToString(), _ => GrpcChannel.ForAddress(uri));
    }

    public void Dispose()
    {
        foreach (var channel in _channels.Values)
        {
            channel.Dispose();
        }
        _channels.Clear();
    }
}
