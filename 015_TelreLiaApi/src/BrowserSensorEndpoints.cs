using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.BrowserSensors;

namespace TelreLia.Api;

/// <summary>
/// Routes under <c>/api/v1/browser-sensors/{endpointId}</c>: a browser reports its sensor
/// snapshot (PUT) and anyone reads the latest (GET).
/// </summary>
public static class BrowserSensorEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPut("/api/v1/browser-sensors/{endpointId}",
            (string endpointId, BrowserSensorSnapshot snapshot, BrowserSensorService sensors) =>
            {
                // The route names the endpoint; lists the body leaves out are empty.
                var stored = snapshot with
                {
                    EndpointId = endpointId,
                    Axes = snapshot.Axes ?? [],
                    Buttons = snapshot.Buttons ?? [],
                };
                sensors.Report(stored);
                return Results.Ok(stored);
            });

        app.MapGet("/api/v1/browser-sensors/{endpointId}", (string endpointId, BrowserSensorService sensors) =>
            sensors.GetSnapshot(endpointId) is { } snapshot ? Results.Ok(snapshot) : Results.NotFound());
    }
}
