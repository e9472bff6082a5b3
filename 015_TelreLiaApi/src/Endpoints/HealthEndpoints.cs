/*
 * Two health routes: a fixed "ok" that shows only that the server answers requests, and the audio
 * engine's health state, its running flag and its current device name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Io.Audio;

namespace TelreLia.Api.Endpoints;

/// <summary>Liveness of the server and the state of its audio engine.</summary>
public static class HealthEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/health", () => Results.Ok(new { status = "ok" }));

        app.MapGet("/api/audio/health", (AudioEngine engine) => Results.Ok(new
        {
            health = engine.Health.GetState(),
            isRunning = engine.IsRunning,
            deviceName = engine.CurrentDeviceName,
        }));
    }
}
