/*
 * Maps the settings routes, all limited to super-admins. They read and replace the server
 * settings, apply the HTTPS binding the settings describe, and report the binding status and the
 * cloud options in force.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Settings;
using TelreLia.Services.Cloud.Client;

namespace TelreLia.Api.Endpoints;

/// <summary>The server settings, the HTTPS binding they produce and the cloud options in force.</summary>
public static class SettingsEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/settings").AddEndpointFilter(ShowAuthMiddleware.RequireSuperAdmin);

        group.MapGet("", (SettingsService settings) => Results.Ok(settings.Current));

        group.MapPut("", async (ServerSettings body, SettingsService settings, IHttpsBindingService https, CancellationToken ct) =>
        {
            await settings.SaveAsync(body);
            // The HTTPS binding is tried only after the save, from the saved settings. Whatever it
            // reports comes back as httpsError with 200 either way, and the save is not undone.
            var httpsError = await https.TryApplyAsync(settings.Current, ct);
            return Results.Ok(new { settings = settings.Current, httpsError });
        });

        group.MapGet("/https", (IHttpsBindingService https) => Results.Ok(https.Status));

        group.MapGet("/cloud", (IOnPremCloudOptionsSource cloud) => Results.Ok(cloud.Current));
    }
}
