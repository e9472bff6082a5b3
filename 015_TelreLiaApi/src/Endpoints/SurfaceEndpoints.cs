/*
 * Maps the control-surface routes: every control-surface endpoint in the registry with its lock
 * fields, Stream Deck discovery, and admin lock or unlock of one surface by id. Lock and unlock
 * act only when the registry entry implements ILockableSurface. Both answer with the same shape
 * Describe builds for the list, so a client can use either reply in place of a list row.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Surfaces;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/surfaces</c>: the control-surface endpoints with their lock state,
/// Stream Deck discovery, and admin lock/unlock.
/// </summary>
public static class SurfaceEndpoints
{
    public static void Map(WebApplication app)
    {
        var surfaces = app.MapGroup("/api/v1/surfaces");

        surfaces.MapGet("", (IEndpointRegistry registry) =>
            Results.Ok(registry.GetByKind(EndpointKind.ControlSurface).Select(Describe).ToList()));

        surfaces.MapGet("/discover", async (ILogger<StreamDeckSurfaceEndpoint> logger, CancellationToken ct) =>
            Results.Ok(await StreamDeckDiscovery.DiscoverAsync(logger: logger, ct: ct)));

        surfaces.MapPost("/{id}/lock", (string id, IEndpointRegistry registry) =>
        {
            // An unknown id and an endpoint that cannot be locked both answer 404.
            if (registry.GetById(id) is not ILockableSurface surface) return Results.NotFound();
            // Only lock requires PIN lock to be enabled. Unlock overrides whatever state the
            // surface is in without that check.
            if (!surface.PinLockEnabled)
                return Results.BadRequest(new { error = "PIN lock is not enabled on this surface" });
            surface.LockNow();
            return Results.Ok(Describe((IShowEndpoint)surface));
        });

        surfaces.MapPost("/{id}/unlock", (string id, IEndpointRegistry registry) =>
        {
            if (registry.GetById(id) is not ILockableSurface surface) return Results.NotFound();
            surface.UnlockOverride();
            return Results.Ok(Describe((IShowEndpoint)surface));
        });
    }

    /// <summary>
    /// Builds the anonymous JSON row. Endpoints without lock support still carry pinLockEnabled and
    /// locked, both false, so every row has the same fields.
    /// </summary>
    private static object Describe(IShowEndpoint endpoint)
    {
        var lockable = endpoint as ILockableSurface;
        return new
        {
            id = endpoint.Id,
            name = endpoint.Name,
            providerType = endpoint.ProviderType,
            isOpen = endpoint.IsOpen,
            health = endpoint.Health,
            pinLockEnabled = lockable?.PinLockEnabled ?? false,
            locked = lockable?.IsLocked ?? false,
        };
    }
}
