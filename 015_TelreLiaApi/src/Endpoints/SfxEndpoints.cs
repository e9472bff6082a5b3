using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Audio;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.CloudSfx;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/sfx</c>: cloud sound-effect libraries (search, preview, import into the
/// library) and sound generation (sound effects, speech, voices, subscription) on the registry
/// endpoint <c>{ep}</c>; generated audio waits in the generation cache until it is previewed,
/// saved to the library or deleted.
/// </summary>
public static class SfxEndpoints
{
    /// <summary>Where a preview plays; null plays on the main local output.</summary>
    public sealed record PreviewRequest(string? OutputSinkId);

    /// <summary>The library file name for saved audio; null keeps the provider's suggestion.</summary>
    public sealed record SaveRequest(string? FileName);

    /// <summary>
    /// Also accepted by the routes whose body is optional: a POST without a body has no
    /// Content-Type, and only routes that accept any type match it ahead of the web console
    /// fallback.
    /// </summary>
    internal const string AnyContentType = "*/*";

    public static void Map(WebApplication app)
    {
        var sfx = app.MapGroup("/api/v1/sfx");

        sfx.MapGet("/{ep}/search", (string ep, string? q, int? page, int? pageSize, double? minDuration, double? maxDuration,
                IEndpointRegistry registry, CancellationToken ct) =>
            WithLibrary(registry, ep, async library => Results.Ok(await library.SearchAsync(
                new CloudSfxSearchQuery(q, page ?? 1, pageSize ?? 30, minDuration, maxDuration), ct))));

        // Downloads the item into a transient file and plays it (not added to the library).
        sfx.MapPost("/{ep}/items/{itemId}/preview", (string ep, string itemId, PreviewRequest? body, IEndpointRegistry registry,
                SfxGenerationCache cache, SfxPreviewService preview, CancellationToken ct) =>
            WithLibrary(registry, ep, async library =>
            {
                var download = await library.DownloadAsync(itemId, ct);
                var path = await cache.WriteTransientAsync(download.Data, download.ContentType, ct);
                return Played(await preview.PlayFileAsync(path, SinkOf(body?.OutputSinkId)));
            })).Accepts<PreviewRequest>(true, "application/json", AnyContentType);

        // Downloads the item and imports it into the audio library with the provider's tags.
        sfx.MapPost("/{ep}/items/{itemId}/import", (string ep, string itemId, IEndpointRegistry registry,
                ILibraryService audioLibrary, CancellationToken ct) =>
            WithLibrary(registry, ep, async library =>
            {
                var download = await library.DownloadAsync(itemId, ct);
                using var data = new MemoryStream(download.Data);
                var file = await audioLibrary.ImportFileAsync(data, download.SuggestedFileName, download.ContentType);
                if (download.Tags is { Count: > 0 } tags)
                    file = await audioLibrary.UpdateAsync(file.Id, f => f.Tags = f.Tags.Union(tags, StringComparer.OrdinalIgnoreCase).ToList()) ?? file;
                return Results.Ok(file);
            }));

        sfx.MapPost("/{ep}/generate", (string ep, SfxGenerationRequest body, IEndpointRegistry registry,
                SfxGenerationCache cache, CancellationToken ct) =>
            WithGenerator(registry, ep, async generator =>
            {
                if (string.IsNullOrWhiteSpace(body.Prompt)) return Results.BadRequest(new { error = "prompt is required" });
                var generated = await generator.GenerateSfxAsync(body, ct);
                return Results.Ok(await cache.AddAsync("sfx", generated.Data, generated.ContentType, ep,
                    body.Prompt, null, null, generated.SuggestedFileName, ct));
            }));

        sfx.MapPost("/{ep}/speech", (string ep, TtsGenerationRequest body, IEndpointRegistry registry,
                SfxGenerationCache cache, CancellationToken ct) =>
            WithGenerator(registry, ep, async generator =>
            {
                if (string.IsNullOrWhiteSpace(body.Text) || string.IsNullOrWhiteSpace(body.VoiceId))
                    return Results.BadRequest(new { error = "text and voiceId are required" });
                var generated = await generator.GenerateSpeechAsync(body, ct);
                return Results.Ok(await cache.AddAsync("speech", generated.Data, generated.ContentType, ep,
                    null, body.Text, body.VoiceId, generated.SuggestedFileName, ct));
            }));

        sfx.MapGet("/{ep}/voices", (string ep, IEndpointRegistry registry, CancellationToken ct) =>
            WithGenerator(registry, ep, async generator => Results.Ok(await generator.ListVoicesAsync(ct))));

        sfx.MapGet("/{ep}/subscription", (string ep, IEndpointRegistry registry, CancellationToken ct) =>
            WithGenerator(registry, ep, async generator =>
                await generator.GetSubscriptionAsync(ct) is { } info ? Results.Ok(info) : Results.NotFound()));

        sfx.MapGet("/{ep}/capabilities", (string ep, IEndpointRegistry registry) =>
            WithGenerator(registry, ep, generator => Task.FromResult(Results.Ok(generator.Capabilities))));

        sfx.MapGet("/cache/{id}", (string id, SfxGenerationCache cache) =>
            cache.Get(id) is { } entry ? Results.Ok(entry) : Results.NotFound());

        sfx.MapDelete("/cache/{id}", (string id, SfxGenerationCache cache) =>
            cache.Delete(id) ? Results.NoContent() : Results.NotFound());

        sfx.MapGet("/cache/{id}/audio", (string id, SfxGenerationCache cache) =>
            cache.Get(id) is { } entry
                ? Results.File(entry.FilePath, entry.ContentType, enableRangeProcessing: true)
                : Results.NotFound());

        sfx.MapPost("/cache/{id}/preview", async (string id, PreviewRequest? body, SfxGenerationCache cache, SfxPreviewService preview) =>
            cache.Get(id) is { } entry
                ? Played(await preview.PlayFileAsync(entry.FilePath, SinkOf(body?.OutputSinkId)))
                : Results.NotFound()).Accepts<PreviewRequest>(true, "application/json", AnyContentType);

        // Imports the cached audio into the library; the cache entry stays until deleted.
        sfx.MapPost("/cache/{id}/save", async (string id, SaveRequest? body, SfxGenerationCache cache, ILibraryService library) =>
        {
            if (cache.Get(id) is not { } entry) return Results.NotFound();
            var fileName = FileNameOf(body?.FileName ?? entry.SuggestedFileName ?? entry.Id, entry.ContentType);
            try
            {
                await using var data = File.OpenRead(entry.FilePath);
                return Results.Ok(await library.ImportFileAsync(data, fileName, entry.ContentType));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).Accepts<SaveRequest>(true, "application/json", AnyContentType);

        sfx.MapPost("/preview/stop", async (SfxPreviewService preview) =>
        {
            await preview.StopAsync();
            return Results.Ok();
        });
    }

    private static string SinkOf(string? outputSinkId) =>
        string.IsNullOrWhiteSpace(outputSinkId) ? AudioSinkIds.Local : outputSinkId;

    /// <summary>The file name with the extension of its content type when it has none.</summary>
    private static string FileNameOf(string name, string contentType) =>
        Path.HasExtension(name) ? name : name + SfxGenerationCache.ExtensionFor(contentType);

    private static IResult Played(Player player) => player.State == PlayerState.Error
        ? Results.BadRequest(new { error = player.ErrorMessage, player })
        : Results.Ok(player);

    private static Task<IResult> WithLibrary(IEndpointRegistry registry, string ep, Func<ICloudSfxLibraryProvider, Task<IResult>> run) =>
        registry.GetById(ep) is ICloudSfxLibraryProvider library ? Guarded(() => run(library)) : Task.FromResult(Results.NotFound());

    private static Task<IResult> WithGenerator(IEndpointRegistry registry, string ep, Func<ISfxGenerationProvider, Task<IResult>> run) =>
        registry.GetById(ep) is ISfxGenerationProvider generator ? Guarded(() => run(generator)) : Task.FromResult(Results.NotFound());

    /// <summary>
    /// An item the provider does not have answers 404; another refusal by the provider, or a
    /// file the library rejects, 400 with its message.
    /// </summary>
    private static async Task<IResult> Guarded(Func<Task<IResult>> run)
    {
        try
        {
            return await run();
        }
        catch (CloudSfxProviderException ex) when (ex.StatusCode == StatusCodes.Status404NotFound)
        {
            return Results.NotFound(new { error = ex.Message });
        }
        catch (CloudSfxProviderException ex)
        {
            return Results.BadRequest(new { error = ex.Message, status = ex.StatusCode });
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    }
}
