using Microsoft.Extensions.DependencyInjection;
using TelreLia.Cluster.Transport;
using TelreLia.Core.Cluster;
using TelreLia.Core.Storage;
using TelreLia.Io.Network;

namespace TelreLia.Cluster;

/// <summary>
/// Registers this node's cluster membership: its identity, the gRPC transport and the cluster service.
/// </summary>
public static class ClusterServiceCollectionExtensions
{
    /// <summary>
    /// Registers the <see cref="ClusterOptions"/> that <paramref name="configure"/> fills (a singleton
    /// the Kestrel setup reads for the gRPC listener), <see cref="ShowNodeInfo"/> from the stored
    /// node identity, <see cref="GrpcClusterTransport"/> as <see cref="IClusterTransport"/> and
    /// <see cref="ShowClusterService"/> as <see cref="IClusterService"/>.
    /// </summary>
    public static IServiceCollection AddEvlaVelClustering(this IServiceCollection services, Action<ClusterOptions> configure)
    {
        var options = new ClusterOptions();
        configure(options);
        services.AddSingleton(options);
        services.AddHttpClient();
        services.AddSingleton(sp =>
        {
            var identity = ShowClusterService.LoadOrCreateIdentity(sp.GetRequiredService<SystemDataDirectory>());
            var node = new ShowNodeInfo
            {
                NodeId = identity.NodeId,
                NodeName = identity.NodeName,
            };
            if (sp.GetService<ServerPortInfo>() is { } ports)
            {
                node.Port = ports.WebConsolePort;
            }
            return node;
        });
        services.AddSingleton<GrpcClusterTransport>();
        services.AddSingleton<IClusterTransport>(sp => sp.GetRequiredService<GrpcClusterTransport>());
        services.AddSingleton<ShowClusterService>();
        services.AddSingleton<IClusterService>(sp => sp.GetRequiredService<ShowClusterService>());
        return services;
    }
}
