using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Models;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/audio</c>: the library (upload, metadata, stream, analysis images),
/// categories, library backup, players and the master, output devices, mixer buses, spatial
/// layouts, the cartwall, playlists and sequences. The engine's health is
/// <c>GET /api/audio/health</c> (HealthEndpoints).
/// </summary>
public static class AudioEndpoints
{
    /// <summary>Library fields to change; null leaves a field as it is.</summary>
    public sealed record AudioFileUpdate(string? FileName, List<string>? Tags, string? Category, bool? IsFavorite);

    /// <summary>A category name.</summary>
    public sealed record CategoryRequest(string? Name);

    /// <summary>A seek position in milliseconds.</summary>
    public sealed record SeekRequest(double PositionMs);

    /// <summary>A volume, 0..1.</summary>
    public sealed record VolumeRequest(float Volume);

    /// <summary>Mute on or off.</summary>
    public sealed record MuteRequest(bool Muted);

    /// <summary>Loop on or off.</summary>
    public sealed record LoopRequest(bool Loop);

    /// <summary>A fade of every player to silence.</summary>
    public sealed record FadeAllRequest(int DurationMs, bool? StopOnComplete);

    /// <summary>Master volume and/or mute; null leaves a field as it is.</summary>
    public sealed record MasterRequest(float? Volume, bool? Muted);

    /// <summary>An output device by id or name.</summary>
    public sealed record OutputDeviceRequest(string? Device);

    /// <summary>A test tone on a device (default: the current one) and channel (default: all).</summary>
    public sealed record TestToneRequest(int? DeviceIndex, int? Channel);

    /// <summary>A bus's master volume and/or delay; null leaves a field as it is.</summary>
    public sealed record MixerUpdate(float? MasterVolume, double? OutputDelayMs);

    /// <summary>A bus input's gain and/or mute; null leaves a field as it is.</summary>
    public sealed record MixerInputUpdate(float? Gain, bool? Muted);

    /// <summary>A spatial output's position and level; null leaves a field as it is.</summary>
    public sealed record SpatialOutputUpdate(double? X, double? Y, double? Gain);

    /// <summary>
    /// Registers every audio route on one group, so each path below is relative to /api/v1/audio.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var audio = app.MapGroup("/api/v1/audio");
        MapLibrary(audio);
        MapPlayers(audio);
        MapDevicesAndMixers(audio);
        MapSpatial(audio);
        MapCartwall(audio);
        MapPlaylists(audio);
        MapSequences(audio);
    }

    private static void MapLibrary(RouteGroupBuilder audio)
    {
        audio.MapGet("/library", async (string? category, string? search, ILibraryService library) =>
            Results.Ok(await library.GetAllAsync(category, search)));

        // Multipart upload of one or more files; each file is stored and queued for analysis.
        audio.MapPost("/library", async (HttpRequest request, ILibraryService library) =>
        {
            // ReadFormAsync throws on a request that is not form content, so a plain body is
            // turned away here with a 400.
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart/form-data with files is expected" });
            var form = await request.ReadFormAsync();
            if (form.Files.Count == 0) return Results.BadRequest(new { error = "no files in the upload" });
            // Files are imported one by one in upload order. On the first ArgumentException the
            // loop stops, and files already imported stay in the library. They are listed in the
            // 400 response so the caller knows which ones went in.
            var imported = new List<AudioFile>();
            try
            {
                foreach (var file in form.Files)
                {
                    // Each upload stream is disposed once its import finishes, before the next
                    // file is opened.
                    await using var stream = file.OpenReadStream();
                    imported.Add(await library.ImportFileAsync(stream, file.FileName, file.ContentType));
                }
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message, imported });
            }
            return Results.Ok(imported);
        });

        audio.MapGet("/library/{id:guid}", async (Guid id, ILibraryService library) =>
            await library.GetByIdAsync(id) is { } file ? Results.Ok(file) : Results.NotFound());

        audio.MapPut("/library/{id:guid}", async (Guid id, AudioFileUpdate body, ILibraryService library) =>
        {
            var updated = await library.UpdateAsync(id, f =>
            {
                // A blank or whitespace name is ignored rather than applied, so a file can never
                // be renamed to empty.
                if (!string.IsNullOrWhiteSpace(body.FileName)) f.FileName = body.FileName;
                // Tags are replaced as a whole list; an empty list clears them.
                if (body.Tags is not null) f.Tags = body.Tags;
                // An empty category string clears the category to null, while a null Category
                // leaves it unchanged.
                if (body.Category is not null) f.Category = body.Category.Length == 0 ? null : body.Category;
                if (body.IsFavorite is { } favorite) f.IsFavorite = favorite;
            });
            return updated is null ? Results.NotFound() : Results.Ok(updated);
        });

        audio.MapDelete("/library/{id:guid}", async (Guid id, ILibraryService library) =>
            await library.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        // The stored file as it was uploaded, with range support (network speakers pull this).
        audio.MapGet("/library/{audioFileId:guid}/stream", async (Guid audioFileId, ILibraryService library) =>
        {
            // The record is needed for the content type, and the stream is only requested when the
            // record exists. So file is non-null whenever stream is.
            var file = await library.GetByIdAsync(audioFileId);
            var stream = file is null ? null : await library.GetAudioStreamAsync(audioFileId);
            // Range processing lets a client fetch parts of the file (HTTP 206) instead of the
            // whole body.
            return stream is null
                ? Results.NotFound()
                : Results.Stream(stream, file!.ContentType, enableRangeProcessing: true);
        });

        audio.MapGet("/library/{id:guid}/peaks", async (Guid id, ILibraryService library) =>
            await library.GetWaveformPeaksAsync(id) is { } peaks ? Results.Ok(peaks) : Results.NotFound());

        audio.MapGet("/library/{id:guid}/waveform", async (Guid id, ILibraryService library) =>
            await library.GetWaveformAsync(id) is { } png ? Results.Stream(png, "image/png") : Results.NotFound());

        // 202 with no body when the retry call returns true; 404 when it returns false.
        audio.MapPost("/library/{id:guid}/waveform/retry", async (Guid id, ILibraryService library) =>
            await library.RetryWaveformGenerationAsync(id) ? Results.Accepted() : Results.NotFound());

        audio.MapGet("/library/{id:guid}/spectrogram", async (Guid id, ILibraryService library) =>
            await library.GetSpectrogramAsync(id) is { } png ? Results.Stream(png, "image/png") : Results.NotFound());

        audio.MapGet("/categories", async (ILibraryService library) => Results.Ok(await library.GetCategoriesAsync()));

        audio.MapPost("/categories", async (CategoryRequest body, ILibraryService library) =>
        {
            // The name is trimmed before it is created and in the reply, but the error message
            // echoes it as sent.
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "name is required" });
            return await library.CreateCategoryAsync(body.Name.Trim())
                ? Results.Ok(new { name = body.Name.Trim() })
                : Results.BadRequest(new { error = $"Category '{body.Name}' exists" });
        });

        // The route name is passed as given; only the new name is trimmed.
        audio.MapPut("/categories/{name}", async (string name, CategoryRequest body, ILibraryService library) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "name is required" });
            return await library.RenameCategoryAsync(name, body.Name.Trim())
                ? Results.Ok(new { name = body.Name.Trim() })
                : Results.NotFound();
        });

        audio.MapDelete("/categories/{name}", async (string name, ILibraryService library) =>
            await library.DeleteCategoryAsync(name) ? Results.NoContent() : Results.NotFound());

        // The download name carries the UTC export time in the form
        // audio-library-yyyyMMdd-HHmmss.zip.
        audio.MapGet("/backup", async (BackupService backup) =>
            Results.File(await backup.ExportAsync(), "application/zip", $"audio-library-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip"));

        // Restores a backup zip sent as the body or as the first file of a multipart upload.
        audio.MapPost("/backup", async (HttpRequest request, bool? overwrite, BackupService backup) =>
        {
            Stream zip;
            // Only the first file of a multipart upload is restored; any further files are
            // ignored.
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                if (form.Files.Count == 0) return Results.BadRequest(new { error = "no backup file in the upload" });
                zip = form.Files[0].OpenReadStream();
            }
            else
            {
                // A raw body is buffered whole in memory so the importer gets a seekable stream.
                zip = new MemoryStream();
                await request.Body.CopyToAsync(zip);
                // Without rewinding, the importer would start reading at the end of the copied
                // data and see nothing.
                zip.Position = 0;
            }
            // The zip stream is disposed whether the import succeeds or not.
            await using (zip)
            {
                // A restore does not overwrite unless overwrite=true is in the query.
                var result = await backup.ImportAsync(zip, overwrite ?? false);
                return result.Success ? Results.Ok(result) : Results.BadRequest(result);
            }
        });
    }

    private static void MapPlayers(RouteGroupBuilder audio)
    {
        // ToList takes a snapshot of the active players at the time of the request.
        audio.MapGet("/players", (IPlayerService players) => Results.Ok(players.GetActivePlayers().ToList()));

        audio.MapPost("/players", async (PlayRequest body, IPlayerService players) =>
        {
            var player = await players.PlayAsync(body);
            // A failed play still returns a player object; its Error state becomes a 400 that
            // includes it.
            return player.State == PlayerState.Error
                ? Results.BadRequest(new { error = player.ErrorMessage, player })
                : Results.Ok(player);
        });

        audio.MapGet("/players/{id:guid}", (Guid id, IPlayerService players) =>
            players.GetPlayer(id) is { } player ? Results.Ok(player) : Results.NotFound());

        // Stop, pause and resume share one route shape and the same 404/400/200 answers.
        MapPlayerAction(audio, "stop", (players, id) => players.StopAsync(id));
        MapPlayerAction(audio, "pause", (players, id) => players.PauseAsync(id));
        MapPlayerAction(audio, "resume", (players, id) => players.ResumeAsync(id));
        audio.MapPost("/players/{id:guid}/fade", async (Guid id, FadeRequest body, IPlayerService players) =>
            await Answer(players, id, await players.FadeAsync(id, body)));
        audio.MapPost("/players/{id:guid}/seek", async (Guid id, SeekRequest body, IPlayerService players) =>
            await Answer(players, id, await players.SeekAsync(id, TimeSpan.FromMilliseconds(Math.Max(0, body.PositionMs)))));
        audio.MapPost("/players/{id:guid}/volume", async (Guid id, VolumeRequest body, IPlayerService players) =>
            await Answer(players, id, await players.SetVolumeAsync(id, body.Volume)));
        audio.MapPost("/players/{id:guid}/mute", async (Guid id, MuteRequest body, IPlayerService players) =>
            await Answer(players, id, await players.SetMutedAsync(id, body.Muted)));
        audio.MapPost("/players/{id:guid}/loop", async (Guid id, LoopRequest body, IPlayerService players) =>
            await Answer(players, id, await players.SetLoopAsync(id, body.Loop)));

        // These fixed paths do not collide with /players/{id:guid}, because a segment like
        // "stop-all" fails the guid constraint.
        audio.MapPost("/players/stop-all", async (IPlayerService players) =>
        {
            await players.StopAllAsync();
            return Results.Ok();
        });
        audio.MapPost("/players/fade-all", async (FadeAllRequest body, IPlayerService players) =>
        {
            // When StopOnComplete is omitted, the players stop once the fade ends.
            await players.FadeAllAsync(body.DurationMs, body.StopOnComplete ?? true);
            return Results.Ok();
        });
        audio.MapPost("/players/pause-all", async (IPlayerService players) =>
        {
            await players.PauseAllAsync();
            return Results.Ok();
        });
        audio.MapPost("/players/resume-all", async (IPlayerService players) =>
        {
            await players.ResumeAllAsync();
            return Results.Ok();
        });
        audio.MapPost("/players/tag/{tag}/stop", async (string tag, IPlayerService players) =>
        {
            await players.StopByTagAsync(tag);
            return Results.Ok();
        });

        audio.MapGet("/master", (IPlayerService players) =>
            Results.Ok(new { volume = players.MasterVolume, muted = players.MasterMuted }));
        audio.MapPut("/master", (MasterRequest body, IPlayerService players) =>
        {
            // Volume is clamped to 0..1, e.g. 1.5 becomes 1 and -0.2 becomes 0. The reply reads
            // both values back after setting them.
            if (body.Volume is { } volume) players.MasterVolume = Math.Clamp(volume, 0f, 1f);
            if (body.Muted is { } muted) players.MasterMuted = muted;
            return Results.Ok(new { volume = players.MasterVolume, muted = players.MasterMuted });
        });
    }

    /// <summary>
    /// Doubled braces in the interpolated path give the literal route parameter {id:guid}, and the
    /// action becomes the last segment.
    /// </summary>
    private static void MapPlayerAction(RouteGroupBuilder audio, string action, Func<IPlayerService, Guid, Task<bool>> run) =>
        audio.MapPost($"/players/{{id:guid}}/{action}", async (Guid id, IPlayerService players) =>
            await Answer(players, id, await run(players, id)));

    /// <summary>
    /// 404 for an unknown player; 400 when it is known but refused (e.g. pausing a paused
    /// player); else the player.
    /// </summary>
    private static Task<IResult> Answer(IPlayerService players, Guid id, bool done)
    {
        // The player is read after the action. The reply therefore shows its new state, and it is
        // a 404 if the player is no longer known, even when done is true.
        var player = players.GetPlayer(id);
        IResult result = player is null ? Results.NotFound()
            : done ? Results.Ok(player)
            : Results.BadRequest(new { error = $"The player is {player.State}.", player });
        // The lookup is synchronous; FromResult only fits the awaited call sites.
        return Task.FromResult(result);
    }

    private static void MapDevicesAndMixers(RouteGroupBuilder audio)
    {
        audio.MapGet("/devices", (AudioEngine engine) => Results.Ok(new
        {
            current = engine.CurrentDeviceName,
            currentIndex = engine.CurrentDeviceIndex,
            outputs = engine.GetOutputDevicesDetail(),
            inputs = engine.GetInputDevicesDetail(),
        }));

        audio.MapPut("/devices/output", (OutputDeviceRequest body, AudioEngine engine) =>
        {
            if (string.IsNullOrWhiteSpace(body.Device)) return Results.BadRequest(new { error = "device is required" });
            return engine.SetOutputDevice(body.Device)
                ? Results.Ok(new { current = engine.CurrentDeviceName, currentIndex = engine.CurrentDeviceIndex })
                : Results.BadRequest(new { error = $"Output device '{body.Device}' could not be opened" });
        });

        audio.MapPost("/devices/rescan", (AudioEngine engine) =>
            engine.RescanDevices()
                ? Results.Ok(new { current = engine.CurrentDeviceName, outputs = engine.GetOutputDevicesDetail() })
                : Results.BadRequest(new { error = "Device rescan failed" }));

        // The body is optional (isOptional: true), and an absent body means both device and
        // channel are null.
        audio.MapPost("/devices/test-tone", async (TestToneRequest? body, AudioEngine engine, CancellationToken ct) =>
            await engine.PlayTestToneAsync(body?.DeviceIndex, body?.Channel, ct)
                ? Results.Ok()
                : Results.BadRequest(new { error = "The test tone could not be played" }))
            .Accepts<TestToneRequest>(true, "application/json", SfxEndpoints.AnyContentType);

        audio.MapGet("/mixers", (IAudioMixerRegistry mixers) => Results.Ok(mixers.All.Select(Describe).ToList()));

        audio.MapPut("/mixers/{endpointId}", (string endpointId, MixerUpdate body, IAudioMixerRegistry mixers) =>
        {
            var mixer = mixers.Get(endpointId);
            if (mixer is null) return Results.NotFound();
            if (body.MasterVolume is { } volume) mixer.MasterVolume = Math.Clamp(volume, 0f, 1f);
            // A negative delay becomes zero; there is no upper limit.
            if (body.OutputDelayMs is { } delay) mixer.OutputDelay = TimeSpan.FromMilliseconds(Math.Max(0, delay));
            return Results.Ok(Describe(mixer));
        });

        audio.MapPut("/mixers/{endpointId}/inputs/{inputId}", (string endpointId, string inputId, MixerInputUpdate body, IAudioMixerRegistry mixers) =>
        {
            // An unknown bus and an unknown input on a known bus both give a 404.
            var input = mixers.Get(endpointId)?.Inputs.FirstOrDefault(i => i.Id == inputId);
            if (input is null) return Results.NotFound();
            // Input gain is only floored at zero, so 2 stays 2 and -1 becomes 0.
            if (body.Gain is { } gain) input.Gain = Math.Max(0f, gain);
            if (body.Muted is { } muted) input.Muted = muted;
            return Results.Ok(new { id = input.Id, gain = input.Gain, muted = input.Muted });
        });
    }

    /// <summary>
    /// Input entries have the same shape as the reply of the input PUT.
    /// </summary>
    private static object Describe(IAudioMixer mixer) => new
    {
        endpointId = mixer.OutputEndpointId,
        format = mixer.Format,
        masterVolume = mixer.MasterVolume,
        outputDelayMs = mixer.OutputDelay.TotalMilliseconds,
        isRunning = mixer.IsRunning,
        inputs = mixer.Inputs.Select(i => new { id = i.Id, gain = i.Gain, muted = i.Muted }).ToList(),
    };

    private static void MapSpatial(RouteGroupBuilder audio)
    {
        audio.MapGet("/spatial/layouts", async (ISpatialService spatial) => Results.Ok(await spatial.GetAllLayoutsAsync()));

        audio.MapGet("/spatial/layouts/{id:guid}", async (Guid id, ISpatialService spatial) =>
            await spatial.GetLayoutByIdAsync(id) is { } layout ? Results.Ok(layout) : Results.NotFound());

        // Creates or replaces the layout with this id; its speakers and outputs are bound to it.
        audio.MapPut("/spatial/layouts/{id:guid}", async (Guid id, SpatialLayout body, SpatialLayoutService layouts, SpatialAudioRouter router) =>
        {
            // The route id wins over any id in the body. Speakers and outputs are bound to it
            // before saving, so they are stored under this layout.
            body.Id = id;
            foreach (var speaker in body.Speakers) speaker.LayoutId = id;
            foreach (var output in body.Outputs) output.LayoutId = id;
            // The save must come first so the router sees the new speakers and positions when it
            // is notified.
            await layouts.SaveLayoutAsync(body);
            // Players on this layout's outputs take the new speakers and positions.
            foreach (var output in body.Outputs) await router.OnSpatialOutputMovedAsync(output.Id);
            return Results.Ok(body);
        });

        audio.MapPut("/spatial/outputs/{id:guid}", async (Guid id, SpatialOutputUpdate body, ISpatialService spatial, SpatialAudioRouter router) =>
        {
            var output = await spatial.UpdateOutputAsync(id, o =>
            {
                // Positions are clamped to -1..1, e.g. X = 1.4 is stored as 1.0. Gain is only
                // floored at 0.
                if (body.X is { } x) o.X = Math.Clamp(x, -1.0, 1.0);
                if (body.Y is { } y) o.Y = Math.Clamp(y, -1.0, 1.0);
                if (body.Gain is { } gain) o.Gain = Math.Max(0.0, gain);
            });
            if (output is null) return Results.NotFound();
            // The router is only notified after a successful update; an unknown output returns
            // before this.
            await router.OnSpatialOutputMovedAsync(id);
            return Results.Ok(output);
        });

        // The per-speaker levels a spatial player plays at now.
        audio.MapGet("/spatial/players/{id:guid}", (Guid id, SpatialAudioRouter router) =>
            router.GetPlayerState(id) is { } state
                ? Results.Ok(new { playerId = id, outputId = state.OutputId, layoutId = state.LayoutId, levels = state.Levels })
                : Results.NotFound());
    }

    private static void MapCartwall(RouteGroupBuilder audio)
    {
        // Pages are returned sorted by their Order value.
        audio.MapGet("/cartwall/pages", async (CartwallStore store) =>
            Results.Ok((await store.GetAllAsync()).OrderBy(p => p.Order).ToList()));

        audio.MapGet("/cartwall/pages/{id:guid}", async (Guid id, CartwallStore store) =>
            await store.GetAsync(id) is { } page ? Results.Ok(page) : Results.NotFound());

        audio.MapPost("/cartwall/pages", async (CartwallPage body, CartwallStore store) =>
        {
            // A page with an empty id gets a new one first, so the buttons are bound to the final
            // id.
            if (body.Id == Guid.Empty) body.Id = Guid.NewGuid();
            foreach (var button in body.Buttons) button.PageId = body.Id;
            return Results.Ok(await store.SaveAsync(body));
        });

        audio.MapPut("/cartwall/pages/{id:guid}", async (Guid id, CartwallPage body, CartwallStore store) =>
        {
            // Unlike the layout PUT, this PUT only replaces an existing page and never creates
            // one.
            if (await store.GetAsync(id) is null) return Results.NotFound();
            body.Id = id;
            foreach (var button in body.Buttons) button.PageId = id;
            return Results.Ok(await store.SaveAsync(body));
        });

        audio.MapDelete("/cartwall/pages/{id:guid}", async (Guid id, CartwallStore store) =>
            await store.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        MapTileAction(audio, "down");
        MapTileAction(audio, "up");
    }

    private static void MapTileAction(RouteGroupBuilder audio, string action) =>
        audio.MapPost($"/cartwall/pages/{{pageId:guid}}/tiles/{{tile}}/{action}", async (Guid pageId, string tile, CartwallTriggerService triggers) =>
        {
            try
            {
                // Route values keep %2F encoded, and unescaping here lets a tile name that
                // contains a slash match.
                var result = await triggers.TriggerAsync(pageId, Uri.UnescapeDataString(tile), action);
                if (result is null) return Results.NotFound();
                // Only a player in the Error state turns into a 400. A trigger that returns no
                // player is still a 200.
                return result.Player is { State: PlayerState.Error } failed
                    ? Results.BadRequest(new { error = failed.ErrorMessage, result })
                    : Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

    private static void MapPlaylists(RouteGroupBuilder audio)
    {
        // Playlists are returned sorted by Number.
        audio.MapGet("/playlists", async (PlaylistStore store) =>
            Results.Ok((await store.GetAllAsync()).OrderBy(p => p.Number).ToList()));

        audio.MapGet("/playlists/{id}", async (string id, PlaylistStore store) =>
            await store.FindAsync(id) is { } playlist ? Results.Ok(playlist) : Results.NotFound());

        audio.MapPost("/playlists", async (Playlist body, PlaylistStore store) =>
        {
            if (body.Id == Guid.Empty) body.Id = Guid.NewGuid();
            return Results.Ok(await store.SaveAsync(body));
        });

        audio.MapPut("/playlists/{id}", async (string id, Playlist body, PlaylistStore store) =>
        {
            if (await store.FindAsync(id) is not { } existing) return Results.NotFound();
            // The stored Guid is kept whatever id form the route used. A Number of zero or less
            // keeps the existing number, e.g. 0 keeps 3.
            body.Id = existing.Id;
            if (body.Number <= 0) body.Number = existing.Number;
            return Results.Ok(await store.SaveAsync(body));
        });

        audio.MapDelete("/playlists/{id}", async (string id, PlaylistStore store, PlaylistPlaybackService playback) =>
        {
            if (await store.FindAsync(id) is not { } existing) return Results.NotFound();
            // Playback is stopped before the playlist is deleted, and it is addressed by the
            // resolved Guid.
            await playback.StopAsync(existing.Id.ToString());
            return await store.DeleteAsync(existing.Id) ? Results.NoContent() : Results.NotFound();
        });

        MapPlaylistAction(audio, "start", (playback, id) => playback.StartAsync(id));
        MapPlaylistAction(audio, "stop", (playback, id) => playback.StopAsync(id));
        MapPlaylistAction(audio, "next", (playback, id) => playback.NextAsync(id));
        MapPlaylistAction(audio, "prev", (playback, id) => playback.PrevAsync(id));

        audio.MapGet("/playlists/{id}/state", async (string id, PlaylistPlaybackService playback) =>
            await playback.GetStateAsync(id) is { } state ? Results.Ok(state) : Results.NotFound());

        audio.MapPost("/playlists/{id}/items/{itemId:guid}/play", async (string id, Guid itemId, PlaylistPlaybackService playback) =>
        {
            try
            {
                return await playback.PlayItemAsync(id, itemId) is { } state ? Results.Ok(state) : Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }

    /// <summary>
    /// start, stop, next and prev share one path shape: null state gives 404, and ArgumentException
    /// gives 400.
    /// </summary>
    private static void MapPlaylistAction(RouteGroupBuilder audio, string action,
        Func<PlaylistPlaybackService, string, Task<PlaylistPlaybackState?>> run) =>
        audio.MapPost($"/playlists/{{id}}/{action}", async (string id, PlaylistPlaybackService playback) =>
        {
            try
            {
                return await run(playback, id) is { } state ? Results.Ok(state) : Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

    private static void MapSequences(RouteGroupBuilder audio)
    {
        audio.MapGet("/sequences", async (SequenceStore store) => Results.Ok(await store.GetAllAsync()));

        audio.MapGet("/sequences/{id:guid}", async (Guid id, SequenceStore store) =>
            await store.GetAsync(id) is { } sequence ? Results.Ok(sequence) : Results.NotFound());

        audio.MapPost("/sequences", async (Sequence body, SequenceStore store) =>
        {
            if (body.Id == Guid.Empty) body.Id = Guid.NewGuid();
            return Results.Ok(await store.SaveAsync(body));
        });

        audio.MapPut("/sequences/{id:guid}", async (Guid id, Sequence body, SequenceStore store) =>
        {
            if (await store.GetAsync(id) is null) return Results.NotFound();
            body.Id = id;
            return Results.Ok(await store.SaveAsync(body));
        });

        audio.MapDelete("/sequences/{id:guid}", async (Guid id, SequenceStore store, SequenceRunner runner) =>
        {
            // The runner is stopped first, even when the sequence later turns out not to exist.
            // The stop result is not used.
            await runner.StopAsync(id);
            return await store.DeleteAsync(id) ? Results.NoContent() : Results.NotFound();
        });

        audio.MapPost("/sequences/{id:guid}/go", async (Guid id, SequenceRunner runner) =>
            await runner.GoAsync(id) is { } state ? Results.Ok(state) : Results.NotFound());
        MapSequenceAction(audio, "stop", (runner, id) => runner.StopAsync(id));
        MapSequenceAction(audio, "pause", (runner, id) => runner.PauseAsync(id));
        MapSequenceAction(audio, "resume", (runner, id) => runner.ResumeAsync(id));
        audio.MapGet("/sequences/{id:guid}/state", async (Guid id, SequenceRunner runner) =>
            await runner.GetStateAsync(id) is { } state ? Results.Ok(state) : Results.NotFound());
    }

    private static void MapSequenceAction(RouteGroupBuilder audio, string action, Func<SequenceRunner, Guid, Task<bool>> run) =>
        audio.MapPost($"/sequences/{{id:guid}}/{action}", async (Guid id, SequenceRunner runner) =>
            await run(runner, id) ? Results.Ok(await runner.GetStateAsync(id)) : Results.NotFound());
}
