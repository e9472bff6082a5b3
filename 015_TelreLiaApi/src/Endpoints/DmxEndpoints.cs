/*
 * Serves DmxHub over HTTP: universes and blackout directly on the hub, scenes through its
 * SceneStore, and patches through its PatchEngine. Virtual DMX endpoints are looked up in
 * IEndpointRegistry. Handlers check request bodies, call the hub, and render results through the
 * Describe overloads. Those overloads turn channel byte arrays into int arrays, because
 * System.Text.Json would otherwise write byte arrays as base64 strings rather than numbers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Dmx;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Dmx;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/dmx</c>: the hub's universes and channels, blackout, scenes
/// (capture of every universe, recall, delete), patches with their input switch, and the
/// channels of virtual DMX endpoints. Channel values are given as numbers 0-255.
/// </summary>
public static class DmxEndpoints
{
    /// <summary>Channels to set: one <c>channel</c>/<c>value</c> pair and/or a <c>channels</c> map of channel to value.</summary>
    public sealed record ChannelsRequest(int? Channel, int? Value, Dictionary<int, int>? Channels);

    /// <summary>A scene to capture from the current universes.</summary>
    public sealed record SceneRequest(string? Name, string? Description);

    /// <summary>The input (id or source id) a patch switches to, with an optional crossfade.</summary>
    public sealed record SwitchRequest(string? Input, int? FadeMs);

    public static void Map(WebApplication app)
    {
        var dmx = app.MapGroup("/api/v1/dmx");

        dmx.MapGet("/universes", (DmxHub hub) => Results.Ok(hub.GetUniverses().Select(Describe).ToList()));

        // An unknown universe number, for which GetUniverse returns null, gives 404.
        dmx.MapGet("/universes/{u:int}", (int u, DmxHub hub) =>
            hub.GetUniverse(u) is { } universe ? Results.Ok(Describe(universe)) : Results.NotFound());

        // Writes come from both body forms. For example, channel 1 with value 255 plus channels
        // {2: 10} gives two writes. A channel named in both forms is written twice, and the map's
        // value wins because it is applied last. The checks run in a fixed order: channel without
        // value, negative universe, no writes, then ranges.
        dmx.MapPost("/universes/{u:int}/channels", (int u, ChannelsRequest body, DmxHub hub) =>
        {
            var writes = new List<(int Channel, int Value)>();
            if (body.Channel is { } channel)
            {
                if (body.Value is not { } value) return Results.BadRequest(new { error = "value is required with channel" });
                writes.Add((channel, value));
            }
            if (body.Channels is not null) writes.AddRange(body.Channels.Select(kv => (kv.Key, kv.Value)));
            if (u < 0) return Results.BadRequest(new { error = "universe must not be negative" });
            if (writes.Count == 0) return Results.BadRequest(new { error = "channel and value, or channels, are required" });
            // Every pair is checked before any write, so the request changes nothing unless all
            // pairs pass. It also keeps the byte cast exact: a value of 300 is rejected rather
            // than wrapping to 44.
            if (writes.Any(w => w.Channel is < 1 or > 512 || w.Value is < 0 or > 255))
                return Results.BadRequest(new { error = "channels are 1-512 and values 0-255" });

            foreach (var (ch, value) in writes) hub.SetChannel(u, ch, (byte)value);
            // The universe is read back after the writes, so the response shows all 512-style
            // channel data as it stands now, not only the changed channels.
            return Results.Ok(Describe(hub.GetOrCreateUniverse(u)));
        });

        dmx.MapPost("/blackout", (DmxHub hub) =>
        {
            hub.Blackout();
            return Results.Ok();
        });

        dmx.MapGet("/scenes", (DmxHub hub) => Results.Ok(hub.SceneStore.GetScenes().Select(Describe).ToList()));

        // A blank or missing name gives 400. The name is trimmed, and the scene captures every
        // universe the hub currently holds.
        dmx.MapPost("/scenes", async (SceneRequest body, DmxHub hub) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "name is required" });
            var scene = await hub.SceneStore.CaptureSceneAsync(body.Name.Trim(), hub.GetUniverses(), body.Description);
            return Results.Ok(Describe(scene));
        });

        // RecallScene returning false, for a scene name it does not find, gives 404.
        dmx.MapPost("/scenes/{name}/recall", (string name, DmxHub hub) =>
            hub.RecallScene(name) ? Results.Ok(new { name }) : Results.NotFound());

        dmx.MapDelete("/scenes/{name}", async (string name, DmxHub hub) =>
            await hub.SceneStore.DeleteSceneAsync(name) ? Results.NoContent() : Results.NotFound());

        dmx.MapGet("/patches", (DmxHub hub) => Results.Ok(hub.PatchEngine.GetPatches().Select(Describe).ToList()));

        // A blank patch id and blank input ids are filled with new GUID strings before the patch
        // is added, so later routes can address them by id.
        dmx.MapPost("/patches", (Patch patch, DmxHub hub) =>
        {
            if (string.IsNullOrWhiteSpace(patch.Id)) patch.Id = Guid.NewGuid().ToString();
            foreach (var input in patch.Inputs.Where(i => string.IsNullOrWhiteSpace(i.Id)))
                input.Id = Guid.NewGuid().ToString();
            hub.PatchEngine.AddPatch(patch);
            return Results.Ok(Describe(patch));
        });

        dmx.MapDelete("/patches/{id}", (string id, DmxHub hub) =>
            hub.PatchEngine.RemovePatch(id) ? Results.NoContent() : Results.NotFound());

        dmx.MapPost("/patches/{id}/switch", (string id, SwitchRequest body, DmxHub hub) =>
        {
            // The route value is tried as a patch id first, then as a patch name.
            var patch = hub.PatchEngine.GetPatch(id) ?? hub.PatchEngine.GetPatchByName(id);
            if (patch is null) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(body.Input)) return Results.BadRequest(new { error = "input is required" });
            // The switch uses the resolved patch.Id, so it also works when the route gave a name.
            // FadeMs defaults to 0, and a false result means the input was not matched, giving
            // 400.
            return hub.PatchEngine.SwitchActiveInput(patch.Id, body.Input, body.FadeMs ?? 0)
                ? Results.Ok(Describe(patch))
                : Results.BadRequest(new { error = $"Patch '{patch.Name}' has no input '{body.Input}'" });
        });

        // Only an endpoint of type VirtualDmxEndpoint matches, so an id that belongs to any other
        // endpoint type also gives 404.
        dmx.MapGet("/virtual/{id}", (string id, IEndpointRegistry registry) =>
            registry.GetById(id) is VirtualDmxEndpoint endpoint
                ? Results.Ok(new
                {
                    id = endpoint.Id,
                    name = endpoint.Name,
                    universe = endpoint.Universe,
                    isOpen = endpoint.IsOpen,
                    lastDataReceived = endpoint.LastDataReceived,
                    channels = Levels(endpoint.GetChannelsCopy()),
                })
                : Results.NotFound());
    }

    private static int[] Levels(byte[] data) => data.Select(b => (int)b).ToArray();

    private static object Describe(DmxUniverse universe) => new
    {
        universe = universe.UniverseNumber,
        channels = Levels(universe.GetChannelsCopy()),
    };

    /// <summary>
    /// Lists the scene's universe numbers in ascending order and leaves out their channel data.
    /// </summary>
    private static object Describe(DmxScene scene) => new
    {
        id = scene.Id,
        name = scene.Name,
        description = scene.Description,
        universes = scene.Universes.Keys.Order().ToList(),
        capturedAt = scene.CapturedAt,
        modifiedAt = scene.ModifiedAt,
        tags = scene.Tags,
    };

    /// <summary>
    /// The merge mode is rendered as its enum name, and each input's state and priority is listed.
    /// </summary>
    private static object Describe(Patch patch) => new
    {
        id = patch.Id,
        name = patch.Name,
        enabled = patch.Enabled,
        outputId = patch.OutputId,
        outputUniverse = patch.OutputUniverse,
        mergeMode = patch.MergeMode.ToString(),
        inputs = patch.Inputs.Select(i => new
        {
            id = i.Id,
            sourceId = i.SourceId,
            sourceUniverse = i.SourceUniverse,
            isActive = i.IsActive,
            isBackup = i.IsBackup,
            priority = i.Priority,
            lastDataReceived = i.LastDataReceived,
        }).ToList(),
    };
}
