/*
 * Reads and replaces the mobile API settings. The GET carries no filter of its own. The PUT runs
 * the RequireSuperAdmin filter before the body is saved, then answers with the service's Current
 * settings instead of echoing the body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Settings;

namespace TelreLia.Api.Endpoints;

/// <summary>The settings of the mobile API (its sign-in, mDNS advertising, allowed endpoints).</summary>
public static class MobileEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/mobile/settings", (MobileSettingsService mobile) => Results.Ok(mobile.Current));

        app.MapPut("/api/v1/mobile/settings", async (MobileSettings body, MobileSettingsService mobile) =>
        {
            await mobile.SaveAsync(body);
            return Results.Ok(mobile.Current);
        }).AddEndpointFilter(ShowAuthMiddleware.RequireSuperAdmin);
    }
}
