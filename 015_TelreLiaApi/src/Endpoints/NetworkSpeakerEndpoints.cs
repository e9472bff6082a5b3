using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Sonos;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/network-speakers</c>: discovery (scan, by IP), transport control of a
/// discovered speaker (play a library file or URL, stop, pause, resume, volume, mute), and the
/// speaker as an output sink (on/off/reconnect) with the continuous WAV stream it pulls.
/// Only speakers in the discovery cache are known; others answer 404.
/// </summary>
public static class NetworkSpeakerEndpoints
{
    /// <summary>An IP address to probe for a speaker.</summary>
    public sealed record DiscoverRequest(string? Ip);

    /// <summary>What to play: a library file or a URL, with optional volume (0..1) and title.</summary>
    public sealed record PlayRequest(Guid? AudioFileId, string? Url, float? Volume, string? Title);

    /// <summary>A volume, 0..1.</summary>
    public sealed record VolumeRequest(float Volume);

    /// <summary>Mute on or off.</summary>
    public sealed record MuteRequest(bool Muted);

    public static void Map(WebApplication app)
    {
        var speakers = app.MapGroup("/api/network-speakers");

        speakers.MapPost("/scan", async (NetworkSpeakerService service, CancellationToken ct) =>
            Results.Ok(await service.ScanAsync(ct)));

        speakers.MapGet("/", (NetworkSpeakerService service) => Results.Ok(service.GetCached()));

        speakers.MapPost("/discover", async (DiscoverRequest body, NetworkSpeakerService service, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.Ip)) return Results.BadRequest(new { error = "ip is required" });
            return await service.DiscoverByIpAsync(body.Ip, DiscoveryMethod.DirectIp, ct) is { } speaker
                ? Results.Ok(speaker)
                : Results.NotFound();
        });

        speakers.MapGet("/{id}/state", (string id, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await service.GetStateAsync(id, ct))));

        speakers.MapPost("/{id}/play", (string id, PlayRequest body, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () =>
            {
                var options = new NetworkSpeakerPlayOptions { Volume = body.Volume, Title = body.Title };
                if (body.AudioFileId is { } fileId) await service.PlayLibraryAudioAsync(id, fileId, options, ct);
                else if (!string.IsNullOrWhiteSpace(body.Url)) await service.PlayUrlAsync(id, body.Url, options, ct);
                else return Results.BadRequest(new { error = "audioFileId or url is required" });
                return Results.Ok();
            }));

        speakers.MapPost("/{id}/stop", (string id, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () => { await service.StopAsync(id, ct); return Results.Ok(); }));
        speakers.MapPost("/{id}/pause", (string id, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () => { await service.PauseAsync(id, ct); return Results.Ok(); }));
        speakers.MapPost("/{id}/resume", (string id, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () => { await service.ResumeAsync(id, ct); return Results.Ok(); }));
        speakers.MapPost("/{id}/volume", (string id, VolumeRequest body, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () => { await service.SetVolumeAsync(id, Math.Clamp(body.Volume, 0f, 1f), ct); return Results.Ok(); }));
        speakers.MapPost("/{id}/mute", (string id, MuteRequest body, NetworkSpeakerService service, CancellationToken ct) =>
            Guarded(async () => { await service.SetMuteAsync(id, body.Muted, ct); return Results.Ok(); }));

        // The speaker becomes the output sink "{id}": it is pointed at its stream.wav below.
        speakers.MapPost("/{id}/sink", (string id, SonosSinkService sinks, CancellationToken ct) =>
            Guarded(async () => Results.Ok(Describe(await sinks.EnableAsync(id, ct)))));

        speakers.MapDelete("/{id}/sink", async (string id, SonosSinkService sinks, CancellationToken ct) =>
        {
            if (!sinks.TryGet(id, out _)) return Results.NotFound();
            await sinks.DisableAsync(id, ct);
            return Results.NoContent();
        });

        speakers.MapPost("/{id}/sink/reconnect", (string id, SonosSinkService sinks, CancellationToken ct) =>
            Guarded(async () => Results.Ok(Describe(await sinks.ForceReconnectAsync(id, ct)))));

        // The continuous stream of the sink's mix, for as long as the speaker keeps reading it.
        speakers.MapGet("/{id}/stream.wav", async (string id, HttpContext context, SonosSinkService sinks) =>
        {
            if (!sinks.TryGet(id, out var sink) || sink is null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            context.Response.ContentType = "audio/wav";
            await sink.WriteWavStreamAsync(context.Response.Body, sinks.Engine, context.RequestAborted);
        });
    }

    private static object Describe(SonosStreamSink sink) => new
    {
        sinkId = sink.SinkId,
        streamUrl = sink.StreamUrl,
        isRunning = sink.IsRunning,
        isConnected = sink.IsConnected,
    };

    /// <summary>404 for a speaker not in the cache; 502 when the speaker does not answer.</summary>
    private static async Task<IResult> Guarded(Func<Task<IResult>> run)
    {
        try
        {
            return await run();
        }
        catch (KeyNotFoundException ex)
        {
            return Results.NotFound(new { error = ex.Message });
        }
        catch (HttpRequestException ex)
        {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
