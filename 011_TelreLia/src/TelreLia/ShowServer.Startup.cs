using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelreLia.Api.ShowLifecycle;
using TelreLia.Cluster;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Io;
using TelreLia.Io.Network;

namespace TelreLia;

public sealed partial class ShowServer
{
    /// <summary>Start-up trace line, written to the debug output only.</summary>
    private static void TraceStartup(string message) => Debug.WriteLine(message);

    /// <summary>
    /// Kestrel's listeners from code: HTTP on the web console port on every address, and the
    /// cluster's gRPC listener (HTTP/2 only) on the clustering options' local endpoint. The
    /// HTTPS listener is not set here: Kestrel's configuration loader binds the
    /// <c>Kestrel:Endpoints:Https</c> keys that <see cref="TelreLia.Https.RuntimeHttpsConfig"/>
    /// holds, at start and on each reload.
    /// </summary>
    private static void ApplyKestrelEndpoints(WebHostBuilderContext context, KestrelServerOptions o)
    {
        var ports = o.ApplicationServices.GetRequiredService<ServerPortInfo>();
        o.ListenAnyIP(ports.WebConsolePort);

        var grpc = o.ApplicationServices.GetRequiredService<ClusterOptions>().LocalEndpoint;
        Action<ListenOptions> http2Only = listen => listen.Protocols = HttpProtocols.Http2;
        if (grpc.Host is "0.0.0.0" or "*" or "")
            o.ListenAnyIP(grpc.Port, http2Only);
        else if (string.Equals(grpc.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            o.ListenLocalhost(grpc.Port, http2Only);
        else
            o.Listen(IPAddress.Parse(grpc.Host), grpc.Port, http2Only);
    }

    /// <summary>
    /// Runs once the server listens: loads the show's saved settings and applies them, opens the
    /// endpoints marked to start automatically on this node, and with <paramref name="outPath"/>
    /// publishes the endpoint configs and writes this node's id, the desired-state hash and this
    /// node's desired state there as JSON. Each step's failure is logged and does not stop the
    /// next.
    /// </summary>
    private static async Task ReconcileAutostartEndpointsAsync(IServiceProvider services, string? outPath)
    {
        var logger = services.GetRequiredService<ILogger<ShowServer>>();

        try
        {
            await services.GetRequiredService<ShowLifecycleService>().InitializeAtBootAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading the show's settings at start failed");
        }

        try
        {
            await services.GetRequiredService<IEndpointLifecycleService>().OpenAutoStartEndpointsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Opening autostart endpoints failed");
        }

        if (string.IsNullOrWhiteSpace(outPath))
            return;

        try
        {
            await services.GetRequiredService<IClusterDesiredStatePublisher>().PublishEndpointConfigsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Publishing endpoint configs failed");
        }

        try
        {
            var cluster = services.GetRequiredService<IClusterService>();
            var nodeId = services.GetRequiredService<IClusterTransport>().ThisNode.NodeId;
            // Only a master publishes slices; any other node writes the endpoints assigned to it
            // (version 0, never published).
            var desiredState = cluster.GetDesiredStateForNode(nodeId);
            if (desiredState is null)
            {
                var lifecycle = services.GetRequiredService<IEndpointLifecycleService>();
                var configs = await services.GetRequiredService<IEndpointConfigStore>().LoadAllAsync().ConfigureAwait(false);
                desiredState = new DesiredStateSlice(nodeId, 0, configs
                    .Where(lifecycle.IsAssignedToThisNode)
                    .Select(c => new DesiredStateEndpointSlice(c.Id, c.ProviderType, c.Name, c.AutoStart,
                        string.IsNullOrWhiteSpace(c.AssignedNodeId) ? nodeId : c.AssignedNodeId, c.Properties))
                    .ToList());
            }
            var document = new
            {
                nodeId,
                hash = cluster.GetDesiredStateHash(),
                desiredState,
            };
            var fullPath = Path.GetFullPath(outPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            await File.WriteAllTextAsync(fullPath,
                JsonSerializer.Serialize(document, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Writing the cluster desired state to {Path} failed", outPath);
        }
    }
}
