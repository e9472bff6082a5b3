/*
 * Reports the built-in OSC server's state and builds the OSC command catalog fresh on each request
 * from the command registry. Commands flagged HideFromCatalog are dropped. Each remaining command
 * is paired with the address, path and message argument description that OscAddressCatalog derives
 * from its Id.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Commands;
using TelreLia.Io.Network;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/osc</c>: the built-in OSC server's port and health, and the OSC catalog: every
/// catalogued command with the address that runs it and its arguments.
/// </summary>
public static class OscCatalogEndpoints
{
    public static void Map(WebApplication app)
    {
        // The enabled modules are sorted so the response lists them in a stable order.
        app.MapGet("/api/v1/osc", (OscEndpoint osc) => Results.Ok(new
        {
            id = osc.Id,
            port = osc.Port,
            bindAddress = osc.BindAddress,
            isOpen = osc.IsOpen,
            health = osc.Health,
            enabledModules = osc.EnabledModules.Order().ToList(),
        }));

        app.MapGet("/api/v1/osc/catalog", (ICommandRegistry registry) => Results.Ok(
            registry.All
                .Where(c => !c.HideFromCatalog)
                .Select(c =>
                {
                    // The address details are derived from the command Id on every request, since
                    // nothing is cached between calls.
                    var info = OscAddressCatalog.Describe(c.Id);
                    return new
                    {
                        commandId = c.Id,
                        summary = c.Summary,
                        module = c.Module,
                        address = info.Address,
                        pathArgs = info.PathArgs,
                        messageArgs = info.MessageArgs,
                        notes = info.Notes,
                        args = c.Args,
                    };
                })
                .ToList()));
    }
}
