using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Io;
using TelreLia.Plugins;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>GET /api/v1/providers</c>: the endpoint provider types this server can create, and the
/// installed plugins' catalog.
/// </summary>
public static class ProviderCatalogEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/providers", (IEndpointFactory factory, PluginCatalogService catalog) =>
            Results.Ok(new
            {
                providerTypes = factory.SupportedProviderTypes,
                plugins = catalog.GetCatalog(),
            }));
    }
}
