/*
 * Exposes a single Resolume endpoint over HTTP by looking up the route's endpointId in the
 * registry and running each handler on it through Run. Run gives 404 when the id is unknown or
 * belongs to an endpoint that is not a ResolumeRestEndpoint, and it turns an HttpRequestException
 * into a 502 problem response that names the host and port. Send wraps Run for commands that only
 * need to complete, and it answers with an empty 200. Read routes return the endpoint's data. The
 * offset, mappings and target routes change the endpoint and answer with the values read back from
 * it afterwards.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Resolume;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/resolume/{endpointId}</c> for one Resolume endpoint: its composition,
/// status and live mapping states, clip state and thumbnail, direct clip/column/layer control,
/// connection test, global offset, clip mappings and target. A Resolume that does not answer
/// gives 502.
/// </summary>
public static class ResolumeEndpoints
{
    /// <summary>Connect (true, the default) or disconnect a clip.</summary>
    public sealed record ConnectRequest(bool? Connect);

    /// <summary>Either an absolute <c>offsetMs</c> or a <c>deltaMs</c> to nudge the offset by.</summary>
    public sealed record OffsetRequest(int? OffsetMs, int? DeltaMs);

    /// <summary>The Resolume instance to drive.</summary>
    public sealed record TargetRequest(string? Host, int? RestPort);

    public static void Map(WebApplication app)
    {
        // {endpointId} is part of the group prefix, so every handler below binds it by name from
        // the route.
        var resolume = app.MapGroup("/api/v1/resolume/{endpointId}");

        // A null composition is reported as 502 through Unreachable, not 404, because a null here
        // is treated as Resolume not answering.
        resolume.MapGet("/composition", (string endpointId, IEndpointRegistry registry, CancellationToken ct) =>
            Run(registry, endpointId, async endpoint =>
                await endpoint.GetCompositionAsync(ct) is { } composition
                    ? Results.Ok(composition)
                    : Unreachable(endpoint)));

        // The body is built from the endpoint's properties and wrapped in Task.FromResult so that
        // it fits Run's async delegate type.
        resolume.MapGet("/status", (string endpointId, IEndpointRegistry registry) =>
            Run(registry, endpointId, endpoint => Task.FromResult(Results.Ok(new
            {
                id = endpoint.Id,
                name = endpoint.Name,
                host = endpoint.Host,
                restPort = endpoint.RestPort,
                watchSlotNumber = endpoint.WatchSlotNumber,
                globalOffsetMs = endpoint.Settings.GlobalOffsetMs,
                isOpen = endpoint.IsOpen,
                health = endpoint.Health,
                connection = endpoint.ConnectionStatus,
            }))));

        resolume.MapGet("/live", (string endpointId, IEndpointRegistry registry) =>
            Run(registry, endpointId, endpoint => Task.FromResult(Results.Ok(endpoint.GetLiveStates()))));

        // The :int constraints mean a non-numeric layer or clip doesn't match this route at all,
        // so routing answers 404 instead of a binding error.
        resolume.MapGet("/clips/{layer:int}/{clip:int}", (string endpointId, int layer, int clip, IEndpointRegistry registry, CancellationToken ct) =>
            Run(registry, endpointId, async endpoint =>
                await endpoint.GetClipStateAsync(layer, clip, ct) is { } state ? Results.Ok(state) : Results.NotFound()));

        // The thumbnail bytes are sent as a file with the thumbnail's own content type; a null
        // thumbnail gives 404.
        resolume.MapGet("/clips/{layer:int}/{clip:int}/thumbnail", (string endpointId, int layer, int clip, IEndpointRegistry registry, CancellationToken ct) =>
            Run(registry, endpointId, async endpoint =>
                await endpoint.GetClipThumbnailAsync(layer, clip, ct) is { } thumbnail
                    ? Results.File(thumbnail.Data, thumbnail.ContentType)
                    : Results.NotFound()));

        resolume.MapPost("/clips/{layer:int}/{clip:int}/trigger", (string endpointId, int layer, int clip, IEndpointRegistry registry, CancellationToken ct) =>
            Send(registry, endpointId, endpoint => endpoint.TriggerClipAsync(layer, clip, ct)));

        resolume.MapPost("/clips/{layer:int}/{clip:int}/clear", (string endpointId, int layer, int clip, IEndpointRegistry registry, CancellationToken ct) =>
            Send(registry, endpointId, endpoint => endpoint.ClearClipAsync(layer, clip, ct)));

        // Accepts marks the JSON body as optional and adds SfxEndpoints.AnyContentType to the
        // metadata. With no body, or with no connect field, the clip is connected.
        resolume.MapPost("/clips/{layer:int}/{clip:int}/connect", (string endpointId, int layer, int clip, ConnectRequest? body, IEndpointRegistry registry, CancellationToken ct) =>
            Send(registry, endpointId, endpoint => endpoint.ConnectClipAsync(layer, clip, body?.Connect ?? true, ct)))
            .Accepts<ConnectRequest>(true, "application/json", SfxEndpoints.AnyContentType);

        resolume.MapPost("/columns/{column:int}/trigger", (string endpointId, int column, IEndpointRegistry registry, CancellationToken ct) =>
            Send(registry, endpointId, endpoint => endpoint.TriggerColumnAsync(column, ct)));

        resolume.MapPost("/layers/{layer:int}/clear", (string endpointId, int layer, IEndpointRegistry registry, CancellationToken ct) =>
            Send(registry, endpointId, endpoint => endpoint.ClearLayerAsync(layer, ct)));

        resolume.MapPost("/clear", (string endpointId, IEndpointRegistry registry, CancellationToken ct) =>
            Send(registry, endpointId, endpoint => endpoint.ClearCompositionAsync(ct)));

        // A failed test still returns 200: reachable is false when TestConnectionAsync returns
        // null, while an HttpRequestException it throws still becomes 502 through Run.
        resolume.MapPost("/test", (string endpointId, IEndpointRegistry registry, CancellationToken ct) =>
            Run(registry, endpointId, async endpoint =>
            {
                var version = await endpoint.TestConnectionAsync(ct);
                return Results.Ok(new { reachable = version is not null, version });
            }));

        resolume.MapPost("/offset", (string endpointId, OffsetRequest body, IEndpointRegistry registry) =>
            Run(registry, endpointId, endpoint =>
            {
                // offsetMs takes priority. Example: a body with offsetMs 40 and deltaMs 5 calls
                // only SetOffset(40), and the reply carries whatever value SetOffset returns.
                if (body.OffsetMs is { } offset) return Task.FromResult(Results.Ok(new { globalOffsetMs = endpoint.SetOffset(offset) }));
                if (body.DeltaMs is { } delta) return Task.FromResult(Results.Ok(new { globalOffsetMs = endpoint.NudgeOffset(delta) }));
                return Task.FromResult(Results.BadRequest(new { error = "offsetMs or deltaMs is required" }));
            }));

        resolume.MapPut("/mappings", (string endpointId, List<ClipMapping> mappings, IEndpointRegistry registry) =>
            Run(registry, endpointId, endpoint =>
            {
                // The whole mapping list is replaced. The reply reads Settings.ClipMappings
                // afterwards, so it shows what the endpoint holds rather than echoing the request.
                endpoint.ReplaceMappings(mappings);
                return Task.FromResult(Results.Ok(endpoint.Settings.ClipMappings));
            }));

        resolume.MapPut("/target", (string endpointId, TargetRequest body, IEndpointRegistry registry) =>
            Run(registry, endpointId, endpoint =>
            {
                if (string.IsNullOrWhiteSpace(body.Host)) return Task.FromResult(Results.BadRequest(new { error = "host is required" }));
                // The port is checked only when it is given, so an omitted restPort keeps the
                // current one. Example: 0 or 70000 gives 400, and a host of "  h  " is stored
                // trimmed as "h".
                if (body.RestPort is { } port && port is < 1 or > 65535)
                    return Task.FromResult(Results.BadRequest(new { error = "restPort must be 1-65535" }));
                endpoint.UpdateTarget(body.Host.Trim(), body.RestPort ?? endpoint.RestPort);
                return Task.FromResult(Results.Ok(new { host = endpoint.Host, restPort = endpoint.RestPort }));
            }));
    }

    /// <summary>Runs <paramref name="act"/> on the Resolume endpoint <paramref name="endpointId"/>; 404 when there is none.</summary>
    private static async Task<IResult> Run(IEndpointRegistry registry, string endpointId,
        Func<ResolumeRestEndpoint, Task<IResult>> act)
    {
        // The type pattern means an id that belongs to another endpoint type gives the same 404 as
        // an unknown id.
        if (registry.GetById(endpointId) is not ResolumeRestEndpoint endpoint) return Results.NotFound();
        try
        {
            return await act(endpoint);
        }
        catch (HttpRequestException ex)
        {
            return Results.Problem($"Resolume at {endpoint.Host}:{endpoint.RestPort}: {ex.Message}",
                statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>Sends a command to Resolume; 200 once it answered.</summary>
    private static Task<IResult> Send(IEndpointRegistry registry, string endpointId,
        Func<ResolumeRestEndpoint, Task> send)
        => Run(registry, endpointId, async endpoint =>
        {
            // The 200 is only built after send completes, so a send that throws is handled by
            // Run's catch instead.
            await send(endpoint);
            return Results.Ok();
        });

    /// <summary>
    /// Used where the endpoint reports failure by returning null rather than by throwing.
    /// </summary>
    private static IResult Unreachable(ResolumeRestEndpoint endpoint)
        => Results.Problem($"Resolume unreachable at {endpoint.Host}:{endpoint.RestPort}",
            statusCode: StatusCodes.Status502BadGateway);
}
