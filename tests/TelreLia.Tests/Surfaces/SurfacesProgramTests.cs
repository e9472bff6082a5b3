/*
 * Drives the running show server end to end over HTTP, its /hubs/show SignalR hub and virtual
 * Stream Deck XL devices. Decks built from anonymous JSON objects are bound to surfaces, keys are
 * pressed or triggered, and the results are read back from DMX universes, slot and frame state,
 * surface views and hub pushes. Drawing a key or registering a frame's command can finish after
 * the request that caused it, so checks poll with TestServer.WaitUntilAsync. Key colours are
 * judged by Mean, which averages a key image, and by Red or Green, which compare its channels. The
 * static helpers are shared with the cartwall tests, which run on an audio server fixture instead.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Haukcode.StreamDeck;
using Haukcode.StreamDeck.Models;
using Microsoft.AspNetCore.SignalR.Client;
using SixLabors.ImageSharp.PixelFormats;
using TelreLia.Core.Timecode;
using TelreLia.Tests.Audio;
using TelreLia.Tests.Plugins;
using TelreLia.Tests.Start;
using static TelreLia.Tests.Surfaces.SurfacesProgramTests;

namespace TelreLia.Tests.Surfaces;

/// <summary>
/// Decks, Stream Deck surfaces, switchable frames and browser sensors through the started program:
/// a virtual XL deck (8 x 4 keys, key = row * 8 + col) is plugged and bound over /api/v1/endpoints.
/// </summary>
public sealed class SurfacesProgramTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    /// <summary>
    /// Typed on the locked surface's PIN pad; its four digits are why the stored endpoint reports a
    /// pinLength of 4.
    /// </summary>
    private const string Pin = "2468";
    private TestServer Server => fixture.Server;
    private HttpClient Http => Server.Http;

    [Fact]
    public async Task A_deck_made_over_http_shows_on_a_stream_deck_and_a_key_press_runs_its_command()
    {
        // Key(0, 0) is key index 0 on the XL (row * 8 + col); its down event sets channel 5 of
        // universe 7 to 200.
        var deckId = await CreateDeckAsync("Desk 1", Page("Main", Key(0, 0, "GO", "#b01010", DmxSet(7, 5, 200))));
        // The endpoint reports itself open in the creation reply, but the keys are drawn later, so
        // the image checks below poll.
        var (deck, surfaceId) = await PlugSurfaceAsync(deckId);
        using var _ = deck;

        // An undrawn key has no image, and Mean returns black for it, so Red stays false until the
        // red GO background is on the key.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Red(deck.GetKeyImage(0)))), "GO key drawn red");
        // Key 1 has no control on the page, so it must not carry the GO colour.
        Assert.False(Red(deck.GetKeyImage(1)));
        var view = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces/{surfaceId}/view");
        Assert.Equal("Main", view.GetProperty("title").GetString());

        // A press followed by a release fires the key's down event; the DMX write lands after the
        // calls return, hence the wait.
        deck.PressKey(0);
        deck.ReleaseKey(0);
        Assert.True(await TestServer.WaitUntilAsync(async () => await ChannelAsync(7, 5) == 200), "key press set DMX 7/5");

        // An edit saved over HTTP is redrawn on the surface.
        using var edit = await Http.PutAsJsonAsync($"/api/v1/decks/{deckId}",
            new { name = "Desk 1", pages = new[] { Page("Main", Key(0, 0, "GO", "#10a010", DmxSet(7, 5, 200))) } });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        // The PUT replaced the whole deck with the same key in green, and the plugged surface
        // picks up the change without being plugged again.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Green(deck.GetKeyImage(0)))), "GO key redrawn green");
    }

    [Fact]
    public async Task A_timecode_provider_page_renders_on_the_deck_and_its_start_key_starts_the_slot()
    {
        // The new slot's id doubles as its page id under the timecode provider.
        var slot = await ReadAsync(await Http.PostAsJsonAsync("/api/v1/timecode/slots", new { name = "Show TC", slotNumber = 41 }));
        var slotId = slot.GetProperty("id").GetString()!;
        var providers = await Http.GetFromJsonAsync<JsonElement>("/api/v1/decks/providers");
        // Single fails the test unless exactly one provider has the id timecode.
        var timecode = providers.EnumerateArray().Single(p => p.GetProperty("id").GetString() == "timecode");
        Assert.Contains(timecode.GetProperty("pages").EnumerateArray(), p => p.GetProperty("id").GetString() == slotId);

        // Drill makes key 0 open the slot's page of the timecode provider instead of running a
        // command.
        var deckId = await CreateDeckAsync("Desk 2", Page("Main", Key(0, 0, "TC", "#27303d", Drill("timecode", slotId))));
        var (deck, surfaceId) = await PlugSurfaceAsync(deckId);
        using var _ = deck;
        // Pressing before key 0 is drawn could reach a surface with no page loaded yet.
        await PressWhenDrawnAsync(deck, 0);

        // Back at (0,0), then Start, Pause, Stop; Start is green.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Green(deck.GetKeyImage(1)))), "Start key drawn");
        var view = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces/{surfaceId}/view");
        Assert.Equal("Show TC", view.GetProperty("title").GetString());
        // The surfaces list says which provider instance each surface is viewing, here the
        // timecode provider after the drill.
        var viewing = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces");
        Assert.Equal("timecode", viewing.EnumerateArray().Single(s => s.GetProperty("surfaceId").GetString() == surfaceId)
            .GetProperty("current").GetProperty("instanceId").GetString());
        // The slot state is then polled over HTTP until it reads Playing, compared as the
        // SlotState value's integer.
        deck.PressKey(1);
        deck.ReleaseKey(1);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/timecode/slots/{slotId}")).GetProperty("state").GetInt32() == (int)SlotState.Playing),
            "slot playing");
        // Leaves the slot stopped so it doesn't keep playing on the server the class shares.
        await Http.PostAsync($"/api/v1/timecode/slots/{slotId}/stop", null);
    }

    [Fact]
    public async Task A_plugin_variable_feedback_rule_restyles_its_key_while_the_variable_matches()
    {
        // Installs the dimmer plugin from an in-memory zip; the endpoint below names the plugin in
        // its provider type, so the install comes first.
        using (var install = await Http.PostAsync("/api/v1/plugins", new ByteArrayContent(PluginTestPackages.Zip(PluginTestPackages.DimmerFiles()))))
            Assert.Equal(HttpStatusCode.OK, install.StatusCode);
        // Six hex characters of a fresh GUID keep the instance id, and the command names built
        // from it, unique on the shared server.
        var instance = "deckdim-" + Guid.NewGuid().ToString("N")[..6];
        await ReadAsync(await Http.PostAsJsonAsync("/api/v1/endpoints", new
        {
            id = instance, providerType = "plugin:" + PluginTestPackages.DimmerId, name = instance, autoStart = true, properties = new { },
        }));
        // The key has no events, only a feedback rule: while the plugin variable level equals "5",
        // the rule's bgColor replaces the key's own red.
        var key = new
        {
            row = 0, col = 0, style = new { label = "LVL", bgColor = "#b01010" },
            feedbacks = new[] { new { sourceKind = "pluginVariable", instanceId = instance, variable = "level", @operator = "equals", value = "5", style = new { bgColor = "#10a010" } } },
        };
        var (deck, _) = await PlugSurfaceAsync(await CreateDeckAsync("Desk 7", Page("Main", key)));
        using var __ = deck;
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Red(deck.GetKeyImage(0)))), "key drawn in its own style");

        // The plugin's command is addressed as plugin.<instance>.set_level; setting 5 makes the
        // rule match.
        Assert.True((await Server.CommandAsync($"plugin.{instance}.set_level", new { value = 5 })).GetProperty("success").GetBoolean());
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Green(deck.GetKeyImage(0)))), "level 5 restyles the key");
        // Any other level stops the rule matching, and the key falls back to its own style.
        await Server.CommandAsync($"plugin.{instance}.set_level", new { value = 3 });
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Red(deck.GetKeyImage(0)))), "level 3 drops the rule's style");
    }

    [Fact]
    public async Task A_surface_locked_over_http_ignores_keys_until_the_pin_is_typed_on_it()
    {
        var deckId = await CreateDeckAsync("Desk 3", Page("Main", Key(0, 0, "GO", "#b01010", DmxSet(8, 1, 99))));
        // The extra endpoint properties turn on PIN locking with Pin and a ten-minute lock
        // timeout.
        var (deck, surfaceId) = await PlugSurfaceAsync(deckId, new()
        {
            ["pinLockEnabled"] = "true", ["pinCode"] = Pin, ["lockTimeoutMinutes"] = "10",
        });
        using var _ = deck;
        // The hub connects before the lock so that both the lock push and the unlock push are
        // recorded.
        await using var hub = await HubAsync("surfaceLockChanged");
        var stored = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/endpoints/{surfaceId}");
        var props = stored.GetProperty("properties");
        // The PIN itself isn't returned with the stored endpoint; only its length is.
        Assert.False(props.TryGetProperty("pinCode", out var __));
        Assert.Equal("4", props.GetProperty("pinLength").GetString());

        var locked = await ReadAsync(await Http.PostAsync($"/api/v1/surfaces/{surfaceId}/lock", null));
        Assert.True(locked.GetProperty("locked").GetBoolean());
        // While locked, this press and the wrong PIN must both be ignored.
        deck.PressKey(0);
        deck.ReleaseKey(0);
        TypePin(deck, "1357");
        await Task.Delay(300); // nothing to wait on: a refused entry and an ignored key change no state

        // ChannelAsync reads 0 when the universe doesn't exist, so 0 here means the GO key never
        // set channel 1 of universe 8 to 99.
        Assert.Equal(0, await ChannelAsync(8, 1));
        Assert.True(await SurfaceLockedAsync(surfaceId));

        TypePin(deck, Pin);
        Assert.True(await TestServer.WaitUntilAsync(async () => !await SurfaceLockedAsync(surfaceId)), "PIN unlocked");
        // SequenceEqual requires exactly two surfaceLockChanged pushes for this surface, locked
        // first and then unlocked.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(hub.Seen("surfaceLockChanged", surfaceId)
            .Select(d => d.GetProperty("locked").GetBoolean()).SequenceEqual([true, false]))), "hub saw lock then unlock");
        await PressWhenDrawnAsync(deck, 0);
        Assert.True(await TestServer.WaitUntilAsync(async () => await ChannelAsync(8, 1) == 99), "key acts after unlock");
    }

    [Fact]
    public async Task A_switchable_frame_select_command_moves_the_frame_and_its_deck_page_follows()
    {
        // A frame with two sources; on its deck page Cam 1 is key 1 and Cam 2 is key 2.
        var frame = await ReadAsync(await Http.PostAsJsonAsync("/api/v1/switchable-frames", new
        {
            name = "Stage", slug = "stage",
            sources = new[] { new { id = "cam1", name = "Cam 1" }, new { id = "cam2", name = "Cam 2" } },
        }));
        var frameId = frame.GetProperty("id").GetString()!;
        var deckId = await CreateDeckAsync("Desk 4", Page("Main", Key(0, 0, "Frame", "#27303d", Drill("switchable-frames", frameId))));
        var (deck, surfaceId) = await PlugSurfaceAsync(deckId);
        using var _ = deck;
        await PressWhenDrawnAsync(deck, 0);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces/{surfaceId}/view")).GetProperty("title").GetString() == "Stage"),
            "surface shows the frame's page");
        // No source has been selected yet, so the Cam 2 key isn't lit.
        Assert.False(Green(deck.GetKeyImage(2)));

        // The command is registered for the frame once the store reports it.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            // Each attempt disposes its response; a failed attempt only means the next poll tries
            // again.
            using var r = await Http.PostAsJsonAsync($"/api/v1/commands/frame.{frameId}.select", new { source = "cam2" });
            return r.IsSuccessStatusCode;
        }), "frame.{id}.select ran");
        Assert.Equal("cam2", (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/switchable-frames/{frameId}")).GetProperty("activeSourceId").GetString());
        // The active source's key is drawn green and the other source's key is not.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Green(deck.GetKeyImage(2)) && !Green(deck.GetKeyImage(1)))), "Cam 2 key lit");

        // Pressing Cam 1 on the deck selects through the frame just as the command did.
        deck.PressKey(1);
        deck.ReleaseKey(1);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/switchable-frames/{frameId}")).GetProperty("activeSourceId").GetString() == "cam1"),
            "Cam 1 key selected its source");
    }

    [Fact]
    public async Task A_provider_page_that_overflows_the_grid_pages_on_to_next_and_back_returns()
    {
        // Thirty-two sources are more than one page of the 32-key grid can hold once the
        // navigation cells are taken.
        var sources = Enumerable.Range(1, 32).Select(i => new { id = $"s{i}", name = $"S{i}" }).ToArray();
        var frameId = (await ReadAsync(await Http.PostAsJsonAsync("/api/v1/switchable-frames", new { name = "Wall", sources })))
            .GetProperty("id").GetString()!;
        var deckId = await CreateDeckAsync("Desk 6", Page("Main", Key(0, 0, "Wall", "#27303d", Drill("switchable-frames", frameId))));
        // Triggers a cell over HTTP on the surface id web-6, for which no device is plugged, and
        // returns that surface's view afterwards.
        async Task<JsonElement> Press(int row, int col)
        {
            using var r = await Http.PostAsJsonAsync($"/api/v1/decks/{deckId}/surfaces/web-6/trigger", new { row, col });
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return await Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces/web-6/view");
        }
        // Label of the control at row and col in a view, or null when no control sits there.
        static string? LabelAt(JsonElement view, int row, int col) => view.GetProperty("page").GetProperty("controls").EnumerateArray()
            .Where(c => c.GetProperty("row").GetInt32() == row && c.GetProperty("col").GetInt32() == col)
            .Select(c => c.GetProperty("style").GetProperty("label").GetString()).FirstOrDefault();

        // 4 x 8 less Back and the Prev/Next cells holds 29 sources.
        var first = await Press(0, 0);
        // On page 1, S1 to S5 fill (0,1)-(0,5), (0,6) is kept for Prev and (0,7) holds Next, and
        // rows 1 to 3 add 24 more, so S29 ends at (3,7).
        Assert.Equal(("S1", "S29", "Next >"), (LabelAt(first, 0, 1), LabelAt(first, 3, 7), LabelAt(first, 0, 7)));
        // Next at (0,7) opens page 2 of the frame, whose page id is the frame id with /2 appended.
        var second = await Press(0, 7);
        Assert.Equal($"{frameId}/2", second.GetProperty("ref").GetProperty("pluginPageId").GetString());
        // Page 2 puts the remaining three, S30 to S32, at (0,1)-(0,3), with Prev at (0,6).
        Assert.Equal(("S30", "S32", "< Prev"), (LabelAt(second, 0, 1), LabelAt(second, 0, 3), LabelAt(second, 0, 6)));
        // Connected after paging, so the redraw recorded is the one caused by the selection below.
        await using var hub = await HubAsync("deckSurfaceViewChanged");
        // (0,2) on page 2 is S31, so the frame's active source becomes s31.
        await Press(0, 2);
        // The push is keyed by deck id and names the surface in its data.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(hub.Seen("deckSurfaceViewChanged", deckId)
            .Any(d => d.GetProperty("surfaceId").GetString() == "web-6"))), "the surface viewing the frame's page 2 is told to redraw");
        Assert.Equal("s31", (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/switchable-frames/{frameId}")).GetProperty("activeSourceId").GetString());
        // Back at (0,0) on page 2 returns to the frame's first page, whose id is the bare frame
        // id.
        Assert.Equal(frameId, (await Press(0, 0)).GetProperty("ref").GetProperty("pluginPageId").GetString());
    }

    [Fact]
    public async Task A_gamepad_snapshot_put_over_http_is_output_by_a_dmx_flow_gamepad_node()
    {
        // Snapshot for endpoint pad-1: three axes at 1, -1 and 0, and two buttons, the first held.
        await PutPadAsync("pad-1", [1, -1, 0], [1, 0]);
        // The flow's only node is a GamepadData node reading pad-1 from channel 1 onward.
        using var created = await Http.PostAsJsonAsync("/api/v1/dmx/flows", new
        {
            name = "Pad", nodes = new[] { new { id = "pad", label = "Pad", type = "GamepadData", config = new { endpointId = "pad-1", startChannel = 1 } } },
        });
        var flowId = (await ReadAsync(created)).GetProperty("id").GetString();
        using var activated = await Http.PostAsync($"/api/v1/dmx/flows/{flowId}/activate", null);
        Assert.Equal(HttpStatusCode.OK, activated.StatusCode);
        try
        {
            // Five channels come out: the axes 1, -1 and 0 as 255, 0 and 128, then the held and
            // released buttons as 255 and 0.
            Assert.True(await TestServer.WaitUntilAsync(async () => await PadOutAsync() is [255, 0, 128, 255, 0, ..]), "axes and buttons on channels 1-5");
            // One axis at -1 and no buttons.
            await PutPadAsync("pad-1", [-1], []);
            // Channel 1 follows the new axis down to 0, showing the second snapshot took the place
            // of the first.
            Assert.True(await TestServer.WaitUntilAsync(async () => await PadOutAsync() is [0, 0, ..]), "the next snapshot replaces it");
        }
        finally
        {
            // Deactivating in finally leaves no flow running on the shared server even when an
            // assertion fails.
            await Http.PostAsync("/api/v1/dmx/flows/deactivate", null);
        }
    }

    [Fact]
    public async Task Surface_routes_refuse_bad_pins_unknown_surfaces_and_locking_without_a_pin()
    {
        // The endpoint is refused at creation because its pinCode has a non-digit in it.
        using var badPin = await Http.PostAsJsonAsync("/api/v1/endpoints", new
        {
            providerType = "streamdeck-usb", name = "Bad", autoStart = false,
            properties = new Dictionary<string, string> { ["pinCode"] = "12a4" },
        });
        Assert.Equal(HttpStatusCode.BadRequest, badPin.StatusCode);
        Assert.Contains("4-8 digits", await badPin.Content.ReadAsStringAsync());
        // Lock and unlock on a surface id that doesn't exist answer 404.
        using (var r = await Http.PostAsync("/api/v1/surfaces/nope/lock", null)) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        using (var r = await Http.PostAsync("/api/v1/surfaces/nope/unlock", null)) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);

        var deckId = await CreateDeckAsync("Desk 5", Page("Main", Key(0, 0, "GO", "#b01010", DmxSet(9, 1, 1))));
        var (deck, surfaceId) = await PlugSurfaceAsync(deckId);
        using var _ = deck;
        // This surface was plugged without PIN properties, so locking it is refused and it stays
        // unlocked.
        using var noPin = await Http.PostAsync($"/api/v1/surfaces/{surfaceId}/lock", null);
        Assert.Equal(HttpStatusCode.BadRequest, noPin.StatusCode);
        Assert.False(await SurfaceLockedAsync(surfaceId));
    }

    [Fact]
    public async Task Deck_routes_and_deck_trigger_report_unknown_decks_pages_cells_and_failing_commands()
    {
        // Pages are given out of order: Second has order 1 and First has order 0; First's Bad key
        // writes channel 999, outside the 1-512 range.
        var deckId = await CreateDeckAsync("Rules Deck",
            Page("Second", 1, Key(0, 0, "B", "#27303d", DmxSet(10, 2, 22))),
            Page("First", 0, Key(0, 0, "A", "#27303d", DmxSet(10, 1, 11)), Key(0, 1, "Bad", "#27303d", DmxSet(10, 999, 1))));
        // Each route naming an unknown deck answers 404.
        foreach (var (method, path) in new[] { ("GET", "/api/v1/decks/nope"), ("DELETE", "/api/v1/decks/nope"), ("GET", "/api/v1/decks/nope/surfaces") })
        {
            using var r = await Http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));
            Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        }
        using (var r = await Http.PutAsJsonAsync("/api/v1/decks/nope", new { name = "x" })) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);

        // web-1 is a surface id named only in the route; no device is plugged for it.
        var trigger = $"/api/v1/decks/{deckId}/surfaces/web-1/trigger";
        // (3,3) is empty on both pages and is refused with 400.
        using (var r = await Http.PostAsJsonAsync(trigger, new { row = 3, col = 3 })) Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        // (0,1) is the Bad key, which only First has, so web-1 starts on First; the failing
        // dmx.set comes back as a 400 naming the channel range.
        using (var r = await Http.PostAsJsonAsync(trigger, new { row = 0, col = 1 }))
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("1-512", await r.Content.ReadAsStringAsync());
        }
        using (var r = await Http.PostAsJsonAsync($"/api/v1/decks/{deckId}/surfaces/web-1/navigate", new { page = "Missing" }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        // The page name matches regardless of case, and the reply is the new view, titled Second.
        using (var r = await Http.PostAsJsonAsync($"/api/v1/decks/{deckId}/surfaces/web-1/navigate", new { page = "second" }))
            Assert.Equal("Second", (await ReadAsync(r)).GetProperty("title").GetString());
        // web-1 now shows Second, so (0,0) is B and sets channel 2 of universe 10 to 22.
        using (var r = await Http.PostAsJsonAsync(trigger, new { row = 0, col = 0 })) Assert.True(r.IsSuccessStatusCode);
        Assert.Equal(22, await ChannelAsync(10, 2));

        // deck.trigger: deck by name, the lowest-order page by default.
        using (var r = await Http.PostAsJsonAsync("/api/v1/commands/deck.trigger", new { deck = "rules deck", row = 0, col = 0 })) Assert.True(r.IsSuccessStatusCode);
        Assert.Equal(11, await ChannelAsync(10, 1));
        // An unknown deck or page is reported through success false in the command result rather
        // than through the HTTP status.
        Assert.False((await Server.CommandAsync("deck.trigger", new { deck = "Nope", row = 0, col = 0 })).GetProperty("success").GetBoolean());
        Assert.False((await Server.CommandAsync("deck.trigger", new { deck = deckId, page = "Missing", row = 0, col = 0 })).GetProperty("success").GetBoolean());

        // Delete answers 204, after which the deck is gone.
        using (var r = await Http.DeleteAsync($"/api/v1/decks/{deckId}")) Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        using (var r = await Http.GetAsync($"/api/v1/decks/{deckId}")) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
    }

    [Fact]
    public async Task Frames_refuse_unknown_sources_and_a_deleted_frame_loses_its_command()
    {
        // A frame with the single source a.
        var frame = await ReadAsync(await Http.PostAsJsonAsync("/api/v1/switchable-frames", new
        {
            name = "Side", sources = new[] { new { id = "a", name = "A" } },
        }));
        var id = frame.GetProperty("id").GetString()!;
        // Selecting a source the frame lacks is 400, while an unknown frame is 404.
        using (var r = await Http.PostAsJsonAsync($"/api/v1/switchable-frames/{id}/select", new { source = "zz" })) Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        using (var r = await Http.PostAsJsonAsync("/api/v1/switchable-frames/nope/select", new { source = "a" })) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        using (var r = await Http.PostAsJsonAsync($"/api/v1/switchable-frames/{id}/select", new { source = "a" }))
            Assert.Equal("a", (await ReadAsync(r)).GetProperty("activeSourceId").GetString());

        var command = $"/api/v1/commands/frame.{id}.select";
        // The frame's select command appears asynchronously, so this polls until the command
        // exists and refuses zz.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.PostAsJsonAsync(command, new { source = "zz" })).StatusCode == HttpStatusCode.BadRequest), "command refuses an unknown source");
        // A select with no source names what is missing in the reply.
        using (var r = await Http.PostAsJsonAsync(command, new { })) Assert.Contains("source is required", await r.Content.ReadAsStringAsync());

        using (var r = await Http.DeleteAsync($"/api/v1/switchable-frames/{id}")) Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        // A second delete of the same frame is 404.
        using (var r = await Http.DeleteAsync($"/api/v1/switchable-frames/{id}")) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        // The command is withdrawn after the delete, so calls to it turn to 404 once that has
        // happened.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.PostAsJsonAsync(command, new { source = "a" })).StatusCode == HttpStatusCode.NotFound), "command gone with the frame");
    }

    [Fact]
    public async Task A_browser_sensor_snapshot_belongs_to_the_route_endpoint_and_unknown_ones_are_404()
    {
        using (var r = await Http.GetAsync("/api/v1/browser-sensors/never")) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        // The body claims endpointId other, but the snapshot is stored under the route's phone-1.
        using var put = await Http.PutAsJsonAsync("/api/v1/browser-sensors/phone-1", new
        {
            endpointId = "other", type = "accelerometer", browserConnected = true, updatedAt = DateTimeOffset.UtcNow, alpha = 90.0,
        });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var got = await Http.GetFromJsonAsync<JsonElement>("/api/v1/browser-sensors/phone-1");
        Assert.Equal("phone-1", got.GetProperty("endpointId").GetString());
        Assert.Equal(90.0, got.GetProperty("alpha").GetDouble());
        // An accelerometer snapshot sent without axes still reads back with an empty axes array.
        Assert.Empty(got.GetProperty("axes").EnumerateArray());
        // Nothing was stored under the id named in the body.
        using (var r = await Http.GetAsync("/api/v1/browser-sensors/other")) Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
    }

    // ---- helpers ----

    /// <summary>A /hubs/show client recording the pushes of the given types.</summary>
    private async Task<HubEvents> HubAsync(params string[] types)
    {
        // The hub lives at /hubs/show on the test server's base URL.
        var connection = new HubConnectionBuilder().WithUrl(Server.BaseUrl + "/hubs/show").Build();
        var events = new HubEvents(connection);
        // Handlers are attached before StartAsync so no push is missed after connecting; each push
        // carries an id and a JSON payload.
        foreach (var type in types)
            connection.On<string, JsonElement>(type, (id, data) => events.Log.Enqueue((type, id, data)));
        await connection.StartAsync();
        return events;
    }

    /// <summary>
    /// Log is a concurrent queue because the hub's handlers enqueue while the test reads; disposing
    /// the record disposes its connection.
    /// </summary>
    private sealed record HubEvents(HubConnection Connection) : IAsyncDisposable
    {
        public ConcurrentQueue<(string Type, string Id, JsonElement Data)> Log { get; } = new();

        /// <summary>
        /// Payloads of one push type for one id, oldest first.
        /// </summary>
        public IEnumerable<JsonElement> Seen(string type, string id) => Log.Where(e => e.Type == type && e.Id == id).Select(e => e.Data);

        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }

    /// <summary>
    /// A key action running the dmx.set command with universe, channel and value as its arguments.
    /// </summary>
    private static object DmxSet(int universe, int channel, int value) =>
        new { kind = "command", commandId = "dmx.set", args = new { universe, channel, value } };

    /// <summary>
    /// A key action that opens a provider's page; the provider goes in instanceId, so built-in
    /// providers such as timecode are named there as plugin instances are.
    /// </summary>
    internal static object Drill(string provider, string page) =>
        new { kind = "navigate", navigateKind = "pluginPage", instanceId = provider, pluginPageId = page };

    /// <summary>
    /// A key with a label and background whose down event runs the single given action.
    /// </summary>
    internal static object Key(int row, int col, string label, string bg, object onDown) =>
        new { row, col, style = new { label, bgColor = bg }, events = new Dictionary<string, object[]> { ["down"] = [onDown] } };

    /// <summary>
    /// Pages built here default to order 0.
    /// </summary>
    internal static object Page(string name, params object[] controls) => Page(name, 0, controls);

    private static object Page(string name, int order, params object[] controls) => new { name, order, controls };

    private Task<string> CreateDeckAsync(string name, params object[] pages) => CreateDeckAsync(Http, name, pages);

    /// <summary>
    /// Creating a deck must answer 201 Created; the new deck's id comes from the body.
    /// </summary>
    internal static async Task<string> CreateDeckAsync(HttpClient http, string name, params object[] pages)
    {
        using var response = await http.PostAsJsonAsync("/api/v1/decks", new { name, pages });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await ReadAsync(response)).GetProperty("id").GetString()!;
    }

    /// <summary>Plugs a virtual XL and binds it to the deck through a streamdeck-usb endpoint.</summary>
    private Task<(VirtualStreamDeck Deck, string SurfaceId)> PlugSurfaceAsync(string deckId, Dictionary<string, string>? extra = null) =>
        PlugSurfaceAsync(Http, deckId, extra);

    /// <summary>
    /// Shared with the cartwall tests, which pass their own client.
    /// </summary>
    internal static async Task<(VirtualStreamDeck Deck, string SurfaceId)> PlugSurfaceAsync(HttpClient http, string deckId, Dictionary<string, string>? extra = null)
    {
        // A fresh serial per call lets several virtual decks coexist on one server.
        var serial = "PROG-" + Guid.NewGuid().ToString("N");
        // The device is plugged before the endpoint exists, so the endpoint, set to autoStart, can
        // find it by serial when it opens.
        var deck = VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckXL, serial);
        // Extra properties are copied first; serial and deckId are set after them and so win over
        // same-named extras.
        var properties = new Dictionary<string, string>(extra ?? []) { ["serial"] = serial, ["deckId"] = deckId };
        using var response = await http.PostAsJsonAsync("/api/v1/endpoints",
            new { providerType = "streamdeck-usb", name = "Desk " + serial[^4..], autoStart = true, properties });
        var body = await ReadAsync(response);
        // isOpen must be true in the creation reply; the body is printed when it isn't.
        Assert.True(body.GetProperty("isOpen").GetBoolean(), body.ToString());
        return (deck, body.GetProperty("id").GetString()!);
    }

    /// <summary>Presses a key once the surface has drawn it, so the press meets a loaded page.</summary>
    internal static async Task PressWhenDrawnAsync(VirtualStreamDeck deck, int key)
    {
        // GetKeyImage returns null until the surface has drawn the key.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(deck.GetKeyImage(key) is not null)), $"key {key} drawn");
        deck.PressKey(key);
        deck.ReleaseKey(key);
    }

    /// <summary>Types digits on the XL's centred 3x4 PIN pad (columns 2-4, 0 under 8).</summary>
    private static void TypePin(VirtualStreamDeck deck, string digits)
    {
        foreach (var d in digits)
        {
            // Digits 1-9 sit in rows 0-2 at columns 2-4, and 0 at row 3, column 3. For '5': (4 /
            // 3) * 8 + 2 + 4 % 3 = 8 + 2 + 1 = 11, which is row 1, column 3; for '0': 3 * 8 + 3 =
            // 27, under '8' at 19.
            var key = d == '0' ? (3 * 8) + 3 : ((d - '1') / 3 * 8) + 2 + ((d - '1') % 3);
            deck.PressKey(key);
            deck.ReleaseKey(key);
        }
    }

    /// <summary>
    /// Single fails unless the surfaces list has exactly one entry with this id.
    /// </summary>
    private async Task<bool> SurfaceLockedAsync(string surfaceId) =>
        (await Http.GetFromJsonAsync<JsonElement>("/api/v1/surfaces")).EnumerateArray()
        .Single(s => s.GetProperty("id").GetString() == surfaceId).GetProperty("locked").GetBoolean();

    private async Task<int> ChannelAsync(int universe, int channel)
    {
        using var response = await Http.GetAsync($"/api/v1/dmx/universes/{universe}");
        // An unknown universe answers 404, which is read here as 0.
        if (response.StatusCode == HttpStatusCode.NotFound) return 0;
        // Channels are numbered from 1 but the array from 0, so channel 5 is element 4.
        return (await ReadAsync(response)).GetProperty("channels")[channel - 1].GetInt32();
    }

    private async Task PutPadAsync(string endpointId, double[] axes, double[] buttons)
    {
        // Sends a gamepad snapshot for the endpoint with a fresh updatedAt and both connected
        // flags true.
        using var response = await Http.PutAsJsonAsync($"/api/v1/browser-sensors/{endpointId}", new
        {
            type = "gamepad", browserConnected = true, deviceConnected = true, deviceName = "Pad", updatedAt = DateTimeOffset.UtcNow, axes, buttons,
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    private async Task<int[]> PadOutAsync()
    {
        // Until the pad:out buffer, named after the flow's pad node, appears, an empty array is
        // returned; that fails the caller's list patterns, so polling goes on.
        var buffers = await Http.GetFromJsonAsync<Dictionary<string, int[]>>("/api/v1/dmx/flows/buffers");
        return buffers!.TryGetValue("pad:out", out var output) ? output : [];
    }

    internal static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        // The body is read before the status check so a failure message shows the server's reply.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        // Clone detaches the element from the JsonDocument, so callers can keep it after this
        // returns.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    private static (double R, double G, double B) Mean(SixLabors.ImageSharp.Image<Rgba32>? image)
    {
        // A missing image counts as black, which neither Red nor Green accepts.
        if (image is null) return (0, 0, 0);
        // The image is disposed here, so each GetKeyImage result can be passed in only once.
        using (image)
        {
            double r = 0, g = 0, b = 0;
            // Sums each channel over every pixel row by row; dividing by the pixel count then
            // gives the mean.
            image.ProcessPixelRows(rows =>
            {
                for (var y = 0; y < rows.Height; y++)
                    foreach (var p in rows.GetRowSpan(y)) { r += p.R; g += p.G; b += p.B; }
            });
            var n = image.Width * image.Height;
            return (r / n, g / n, b / n);
        }
    }

    /// <summary>
    /// Red needs red above both green and blue by more than 40; the #27303d navigation background
    /// averages (39, 48, 61) and fails.
    /// </summary>
    internal static bool Red(SixLabors.ImageSharp.Image<Rgba32>? image) => Mean(image) is var m && m.R > m.G + 40 && m.R > m.B + 40;

    /// <summary>
    /// Green needs green above red by 25 and above blue by 20; a plain #10a010 fill averages (16,
    /// 160, 16) and passes, while #27303d at (39, 48, 61) does not.
    /// </summary>
    private static bool Green(SixLabors.ImageSharp.Image<Rgba32>? image) => Mean(image) is var m && m.G > m.R + 25 && m.G > m.B + 20;
}

/// <summary>Runs with the other users of the stand-in sound device: a deck key plays a cartwall tile on it.</summary>
[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class SurfacesCartwallProgramTests(AudioServerFixture fixture) : IClassFixture<AudioServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp directory, deleted
    /// with its contents in Dispose.
    /// </summary>
    private readonly string _dir = AudioTestSupport.NewTempDir();
    private HttpClient Http => fixture.Server.Http;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task A_cartwall_page_shows_as_a_provider_page_and_its_key_plays_a_momentary_tile_while_held()
    {
        // Uploads a generated WAV file; the returned id is what the cartwall button and the player
        // list refer to.
        var (status, file) = await AudioHttp.UploadAsync(Http, AudioTestSupport.WriteWav(Path.Combine(_dir, "horn.wav"), 48000, 2, 0.5f, (440, 5)));
        Assert.Equal(HttpStatusCode.OK, status);
        var fileId = file.Str("id");
        // One Momentary button at (0,0), labelled Horn, in red.
        var page = await ReadAsync(await Http.PostAsJsonAsync("/api/v1/audio/cartwall/pages", new
        {
            name = "Stings",
            buttons = new[] { new { row = 0, column = 0, audioFileId = fileId, config = new { label = "Horn", color = "#b01010", triggerMode = "Momentary" } } },
        }));
        // The page id is rewritten in its 32-digit form without hyphens, which is the page id the
        // deck drills into.
        var pageId = Guid.Parse(page.Str("id")!).ToString("N");
        // Uses the static helpers with this fixture's client, since this class runs on the audio
        // server.
        var deckId = await CreateDeckAsync(Http, "Carts", Page("Main", Key(0, 0, "Carts", "#27303d", Drill("cartwall", pageId))));
        var (deck, surfaceId) = await PlugSurfaceAsync(Http, deckId);
        using var _ = deck;
        await PressWhenDrawnAsync(deck, 0);

        // Back at (0,0), the tile at (0,1) in its colour.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Red(deck.GetKeyImage(1)))), "tile drawn");
        var view = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces/{surfaceId}/view");
        Assert.Equal("Stings", view.GetProperty("title").GetString());
        // Pressing without releasing holds the key; a Momentary tile plays for as long as it is
        // held.
        deck.PressKey(1);
        Assert.True(await TestServer.WaitUntilAsync(async () => await PlayingAsync(fileId)), "held key plays the tile");
        deck.ReleaseKey(1);
        Assert.True(await TestServer.WaitUntilAsync(async () => !await PlayingAsync(fileId)), "release stops a momentary tile");
    }

    /// <summary>
    /// A file counts as playing while any player in the list carries its id.
    /// </summary>
    private async Task<bool> PlayingAsync(string? fileId) =>
        (await Http.GetFromJsonAsync<List<JsonElement>>("/api/v1/audio/players"))!.Any(p => p.Str("audioFileId") == fileId);
}
