using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio.Smpte2110;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/smpte2110</c>: building and parsing ST 2110-30 SDP, the TX SDP of an
/// open ST 2110 endpoint <c>{ep}</c> (all streams, or one with <c>?stream=n</c>), and re-targeting
/// one of its RX streams to the sender an SDP describes.
/// </summary>
public static class Smpte2110Endpoints
{
    /// <summary>SDP text.</summary>
    public sealed record SdpRequest(string? Sdp);

    public static void Map(WebApplication app)
    {
        var st2110 = app.MapGroup("/api/v1/smpte2110");

        st2110.MapPost("/sdp/build", (Smpte2110SdpInfo body) => Results.Ok(new { sdp = Smpte2110SdpBuilder.Build(body) }));

        st2110.MapPost("/sdp/parse", (SdpRequest body) =>
            !string.IsNullOrWhiteSpace(body.Sdp) && Smpte2110SdpBuilder.TryParse(body.Sdp, out var parsed)
                ? Results.Ok(parsed)
                : Results.BadRequest(new { error = "SDP is not a usable ST 2110-30 audio description." }));

        // The endpoint's TX SDP as an SDP file (application/sdp).
        st2110.MapGet("/{ep}/sdp", (string ep, int? stream, IEndpointRegistry registry) =>
        {
            if (registry.GetById(ep) is not Smpte2110Endpoint endpoint) return Results.NotFound();
            var sdp = stream is { } index ? endpoint.SdpForTxStream(index) : endpoint.CombinedTxSdp();
            return sdp is null ? Results.NotFound() : Results.Text(sdp, "application/sdp");
        });

        st2110.MapPut("/{ep}/rx/{stream:int}/sdp", async (string ep, int stream, SdpRequest body, IEndpointRegistry registry, CancellationToken ct) =>
        {
            if (registry.GetById(ep) is not Smpte2110Endpoint endpoint) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(body.Sdp)) return Results.BadRequest(new { error = "sdp is required" });
            try
            {
                await endpoint.ApplyReceiverSdpAsync(stream, body.Sdp, ct);
                return Results.Ok(endpoint.RxStreams[stream]);
            }
            catch (ArgumentOutOfRangeException)
            {
                return Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }
}
