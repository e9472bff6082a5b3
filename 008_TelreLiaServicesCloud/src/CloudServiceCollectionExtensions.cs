/*
 * Registers the cloud services in one dependency-injection container, each as a single shared
 * instance per container, and makes sure every resolved CloudNodeOptions carries a node id.
 */
using TelreLia.Services.Cloud.Audit;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Mobile;
using TelreLia.Services.Cloud.RemoteBrowser;
using TelreLia.Services.Cloud.IntercomInvites;
using TelreLia.Services.Cloud.Turn;
using TelreLia.Services.Cloud.Tunnel;
using TelreLia.Services.Cloud.Webhooks;
using Microsoft.Extensions.DependencyInjection;

namespace TelreLia.Services.Cloud;

public static class CloudServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so the call can be chained with other registrations.
    /// </summary>
    public static IServiceCollection AddEvlaVelCloudServices(this IServiceCollection services)
    {
        // PostConfigure runs after every configure step, so a NodeId already set is kept; only a
        // blank one becomes the lower-cased machine name, a dash and the first eight hex
        // characters of a new GUID.
        services.PostConfigure<CloudNodeOptions>(opts => opts.EnsureNodeId());
        services.AddCloudData();
        services.AddHttpClient("cloud-hop");
        services.AddSingleton<ITunnelConnectionRegistry, TunnelConnectionRegistry>();
        services.AddSingleton<ITunnelRouter, TunnelRouter>();
        services.AddSingleton<MobileCodeService>();
        services.AddSingleton<RemoteBrowserInviteService>();
        services.AddSingleton<RemoteBrowserOccupantJwtService>();
        services.AddSingleton<IntercomInviteService>();
        services.AddSingleton<WebhookDeliveryService>();
        services.AddSingleton<TurnCredentialService>();
        services.AddSingleton<TunnelInboundRpcHandler>();
        services.AddSingleton<CloudAuditService>();

        return services;
    }
}
