using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreLia.Io.Dmx;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/hue</c>: Hue bridge discovery on the local network, pairing (the
/// bridge's link button must be pressed), bridge info, entertainment areas, and starting and
/// stopping an area's streaming. A bridge is named as <c>host[:port]</c>; areas need the
/// application key pairing returned. A bridge that does not answer gives 502.
/// </summary>
public static class HueEndpoints
{
    /// <summary>How long discovery listens for bridges.</summary>
    private static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromSeconds(3);

    /// <summary>The bridge to pair with.</summary>
    public sealed record PairRequest(string? Bridge);

    /// <summary>The bridge and application key an area's streaming is switched with.</summary>
    public sealed record AreaRequest(string? Bridge, string? AppKey);

    public static void Map(WebApplication app)
    {
        var hue = app.MapGroup("/api/v1/hue");

        hue.MapPost("/discover", async (ILogger<HueClient> logger, CancellationToken ct) =>
            Results.Ok(await HueBridgeDiscovery.DiscoverAsync(DiscoveryTimeout, logger, ct)));

        hue.MapPost("/pair", (PairRequest body, ILogger<HueClient> logger, CancellationToken ct) =>
            WithBridge(body.Bridge, logger, async client => Results.Ok(await client.PairAsync(ct: ct))));

        hue.MapGet("/info", (string? bridge, ILogger<HueClient> logger, CancellationToken ct) =>
            WithBridge(bridge, logger, async client =>
                await client.GetBridgeInfoAsync(ct) is { } info
                    ? Results.Ok(info)
                    : Results.Problem($"Hue bridge {bridge} did not answer", statusCode: StatusCodes.Status502BadGateway)));

        hue.MapGet("/areas", (string? bridge, string? appKey, ILogger<HueClient> logger, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(appKey)) return Task.FromResult(Results.BadRequest(new { error = "appKey is required" }));
            return WithBridge(bridge, logger, async client => Results.Ok(await client.GetEntertainmentAreasAsync(appKey, ct)));
        });

        hue.MapPost("/areas/{id}/start", (string id, AreaRequest body, ILogger<HueClient> logger, CancellationToken ct) =>
            SetActive(id, body, true, logger, ct));

        hue.MapPost("/areas/{id}/stop", (string id, AreaRequest body, ILogger<HueClient> logger, CancellationToken ct) =>
            SetActive(id, body, false, logger, ct));
    }

    private static Task<IResult> SetActive(string id, AreaRequest body, bool active, ILogger logger, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body.AppKey)) return Task.FromResult(Results.BadRequest(new { error = "appKey is required" }));
        return WithBridge(body.Bridge, logger, async client =>
        {
            await client.SetEntertainmentActiveAsync(body.AppKey, id, active, ct);
            return Results.Ok(new { id, active });
        });
    }

    /// <summary>
    /// Runs <paramref name="act"/> with a client for <paramref name="bridge"/>: 400 without a
    /// bridge, 404 when the bridge answers 404, 502 when it cannot be reached or fails.
    /// </summary>
    private static async Task<IResult> WithBridge(string? bridge, ILogger logger, Func<HueClient, Task<IResult>> act)
    {
        if (string.IsNullOrWhiteSpace(bridge)) return Results.BadRequest(new { error = "bridge is required" });
        using var client = new HueClient(bridge.Trim(), logger);
        try
        {
            return await act(client);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return Results.NotFound();
        }
        catch (HttpRequestException ex)
        {
            return Results.Problem($"Hue bridge {bridge}: {ex.Message}", statusCode: StatusCodes.Status502BadGateway);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            return Results.Problem($"Hue bridge {bridge} did not answer in time", statusCode: StatusCodes.Status502BadGateway);
        }
        catch (System.Text.Json.JsonException ex)
        {
            return Results.Problem($"Hue bridge {bridge} answered with unreadable data: {ex.Message}",
                statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
