using Grpc.Core;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Cluster;

namespace TelreLia.Cluster.Transport;

/// <summary>
/// The receiving end of <see cref="GrpcClusterTransport"/>: checks the sender's membership
/// certificate, records where it called from and raises the transport's MessageReceived.
/// </summary>
public sealed class ClusterCommGrpcService : ClusterComm.ClusterCommBase
{
    private readonly IClusterService _cluster;
    private readonly GrpcClusterTransport _transport;
    private readonly ILogger<ClusterCommGrpcService> _logger;

    public ClusterCommGrpcService(
        IClusterService cluster,
        GrpcClusterTransport transport,
        ILogger<ClusterCommGrpcService> logger)
    {
        _cluster = cluster;
        _transport = transport;
        _logger = logger;
    }

    /// <summary>Accepts one message from a cluster member; refused when its certificate does not check out.</summary>
    public override Task<ClusterAck> Send(ClusterEnvelope request, ServerCallContext context)
    {
        if (!_cluster.VerifyMembershipCertificate(request.FromNodeId, request.CertificatePem))
        {
            _logger.LogWarning("Refused cluster message {Topic} from {NodeId}: membership certificate rejected",
                request.Topic, request.FromNodeId);
            return Task.FromResult(new ClusterAck { Ok = false, Error = "membership certificate rejected" });
        }

        _transport.Deliver(
            request.FromNodeId,
            context.GetHttpContext().Connection.RemoteIpAddress,
            request.FromPort,
            request.Topic,
            request.Payload.ToByteArray());
        return Task.FromResult(new ClusterAck { Ok = true });
    }
}
