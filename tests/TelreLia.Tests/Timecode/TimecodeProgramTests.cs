using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;
using TelreLia.Io.Network;
using TelreLia.Io.Timecode;
using TelreLia.Tests.Io;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Timecode;

/// <summary>Timecode slots, OSC and Resolume driven through the started program.</summary>
public sealed class TimecodeProgramTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    /// <summary>
    /// One server for every test in the class, so slots and endpoints from other tests are still on
    /// it.
    /// </summary>
    private TestServer Server => fixture.Server;

    [Fact]
    public async Task A_slot_is_created_started_and_sent_to_a_timecode_over_http()
    {
        var slot = await CreateSlotAsync(Server, "Main show");
        // The rate goes as the string "25"; an unknown value such as "17" is answered with 400, as
        // a later test checks.
        Assert.Equal(HttpStatusCode.OK, (await Server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{slot}/framerate", new { framerate = "25" })).StatusCode);

        var started = await (await Server.Http.PostAsync($"/api/v1/timecode/slots/{slot}/start", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The start call answers with the slot as JSON, its state as the SlotState number.
        Assert.Equal((int)SlotState.Playing, started.GetProperty("state").GetInt32());
        var moved = await (await Server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{slot}/goto", new { tc = "01:00:00:00" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // goto answers with the moved slot, so hour 1 is there before the clock has run.
        Assert.Equal(1, moved.GetProperty("currentTimecode").GetProperty("hours").GetInt32());

        // The internal clock runs it on from there.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            var tc = (await GetSlotAsync(Server, slot)).GetProperty("currentTimecode");
            // True once the clock has moved past 01:00:00:00 while still in hour 1, that is any
            // frame or second above zero.
            return tc.GetProperty("hours").GetInt32() == 1 && tc.GetProperty("frames").GetInt32() + tc.GetProperty("seconds").GetInt32() > 0;
        }));
    }

    [Fact]
    public async Task An_osc_datagram_starts_a_slot_and_the_catalog_lists_its_address()
    {
        var slot = await CreateSlotAsync(Server, "Osc driven");
        // OSC addresses name the slot by its slotNumber, not by the id the HTTP routes take.
        var number = (await GetSlotAsync(Server, slot)).GetProperty("slotNumber").GetInt32();

        using var udp = new UdpClient();
        // Nothing is read back from the socket, so whether the datagram took effect is seen only
        // through the slot's state over HTTP.
        await udp.SendAsync(OscMessage.Create($"/bpss/timecode/{number}/start").ToBytes(), new IPEndPoint(IPAddress.Loopback, Server.OscPort));
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await GetSlotAsync(Server, slot)).GetProperty("state").GetInt32() == (int)SlotState.Playing));

        var osc = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/osc");
        Assert.Equal(Server.OscPort, osc.GetProperty("port").GetInt32());
        // Each catalog entry pairs a commandId with its OSC address pattern, {slot} standing for
        // the slot number, and the names of the message arguments it takes.
        var catalog = (await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/osc/catalog")).EnumerateArray().ToList();
        var start = catalog.Single(c => c.GetProperty("commandId").GetString() == "timecode.start");
        Assert.Equal("/bpss/timecode/{slot}/start", start.GetProperty("address").GetString());
        var rate = catalog.Single(c => c.GetProperty("commandId").GetString() == "timecode.setframerate");
        Assert.Equal(["framerate"], rate.GetProperty("messageArgs").EnumerateArray().Select(a => a.GetString()));
    }

    [Fact]
    public async Task A_resolume_column_trigger_command_reaches_resolume()
    {
        await using var resolume = await ResolumeStandIn.StartAsync();
        // A random suffix keeps this endpoint apart from the ones other tests add to the shared
        // server.
        var endpoint = "resolume-" + Guid.NewGuid().ToString("N")[..8];
        var added = await Server.Http.PostAsJsonAsync("/api/v1/endpoints", new
        {
            id = endpoint,
            providerType = "resolume-rest",
            name = "Arena",
            autoStart = true,
            properties = new { host = "127.0.0.1", restPort = resolume.Port.ToString() },
        });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);

        // On failure the whole result is shown as the assertion message.
        var result = await Server.CommandAsync("resolume.triggerColumn", new { endpoint, column = 2 });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Contains("POST /api/v1/composition/columns/2/connect", resolume.Requests);
        Assert.Equal("Connected", resolume.Read(r => r[1, 2].Connected));
        // Rows 1 and 2 of column 2 both show Connected after the one column connect.
        Assert.Equal("Connected", resolume.Read(r => r[2, 2].Connected));

        // A missing column or an unknown endpoint makes the command report success false; the HTTP
        // trigger route for an unknown endpoint answers 404.
        Assert.False((await Server.CommandAsync("resolume.triggerColumn", new { endpoint })).GetProperty("success").GetBoolean());
        Assert.False((await Server.CommandAsync("resolume.triggerColumn", new { endpoint = "none", column = 1 })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsync("/api/v1/resolume/none/columns/1/trigger", null)).StatusCode);
    }

    [Fact]
    public async Task A_slot_bound_to_a_resolume_endpoint_drives_its_clip_position()
    {
        await using var resolume = await ResolumeStandIn.StartAsync();
        var endpoint = "resolume-" + Guid.NewGuid().ToString("N")[..8];
        // The watched slot number names no slot: only the slot's output binding can pick the slot.
        var added = await Server.Http.PostAsJsonAsync("/api/v1/endpoints", new
        {
            id = endpoint, providerType = "resolume-rest", name = "Arena", autoStart = true,
            properties = new { host = "127.0.0.1", restPort = resolume.Port.ToString(), watchSlotNumber = "9999" },
        });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        // The range maps slot time 10 s to 40 s onto the clip at row 1, column 2, and the clip
        // position is slot time less the range start: 25 s gives 15 000 ms and 30 s gives 20 000
        // ms.
        var slot = await CreateSlotAsync(Server, "To Arena", new
        {
            name = "To Arena",
            frameRate = new { framesPerSecond = 25, isDropFrame = false, fps = 25.0 },
            outputEndpointIds = new[] { endpoint },
            enabledOutputs = new[] { endpoint },
            resolumeOutputConfig = new { endpointId = endpoint, ranges = new[] { new { row = 1, col = 2, startTime = 10.0, endTime = 40.0 } } },
        });

        // Paused 15 s into the range: the clip is connected and parked 15 s in; a goto moves it on.
        await Server.Http.PostAsync($"/api/v1/timecode/slots/{slot}/pause", null);
        await Server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{slot}/goto", new { tc = "00:00:25:00" });
        // The clip shows direction "||" while the slot is paused, and the check passes only with
        // all three values at once.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(resolume.Read(r => r[1, 2] is { Connected: "Connected", Direction: "||", PositionMs: 15_000 }))),
            "clip parked at 15 s");
        await Server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{slot}/goto", new { tc = "00:00:30:00" });
        // The second goto moves the parked clip on by 5 s without the slot being started.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(resolume.Read(r => r[1, 2].PositionMs == 20_000))), "clip moved to 20 s");
    }

    [Fact]
    public async Task Unknown_slots_and_rejected_input_are_refused()
    {
        // Each action under an unknown slot id is a 404, not a 400.
        foreach (var path in new[] { "start", "stop", "pause", "duplicate" })
            Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsync($"/api/v1/timecode/slots/none/{path}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync("/api/v1/timecode/slots/none")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.DeleteAsync("/api/v1/timecode/slots/none")).StatusCode);
        // With an unknown slot, goto answers 404 whatever the tc holds.
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsJsonAsync("/api/v1/timecode/slots/none/goto", new { tc = "1s" })).StatusCode);
        var failed = await Server.CommandAsync("timecode.start", new { slot = "none" });
        // A command names the missing slot by its id, quoted, in the error field.
        Assert.Equal("Timecode slot 'none' not found", failed.GetProperty("error").GetString());

        var slot = await CreateSlotAsync(Server, "Strict");
        var url = $"/api/v1/timecode/slots/{slot}";
        // For a slot that exists, an unparsable tc, an unknown rate, a zero snap interval and a
        // nudge with no fields are each a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Server.Http.PostAsJsonAsync($"{url}/goto", new { tc = "soon" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Server.Http.PostAsJsonAsync($"{url}/framerate", new { framerate = "17" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Server.Http.PostAsJsonAsync($"{url}/snap", new { interval = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Server.Http.PostAsJsonAsync($"{url}/nudge", new { })).StatusCode);
        // An unknown preset name is a 404 rather than a 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsync($"{url}/presets/none", null)).StatusCode);

        // The commands take the same forms: a drop-frame label and four numbers for a timecode.
        Assert.True((await Server.CommandAsync("timecode.setframerate", new { slot, framerate = "29.97 DF" })).GetProperty("success").GetBoolean());
        // gotoAndPause takes the timecode as arg1 to arg4, hours to frames, so 0, 2, 3, 4 is
        // 00:02:03:04; it leaves the slot paused and returns its state under data.
        var paused = await Server.CommandAsync("timecode.gotoAndPause", new { slot, arg1 = 0, arg2 = 2, arg3 = 3, arg4 = 4 });
        var state = paused.GetProperty("data");
        // The drop-frame rate set by the command before stays on the slot.
        Assert.True(state.GetProperty("frameRate").GetProperty("isDropFrame").GetBoolean());
        Assert.Equal((int)SlotState.Paused, state.GetProperty("state").GetInt32());
        Assert.Equal(2, state.GetProperty("currentTimecode").GetProperty("minutes").GetInt32());
        // Delete answers 204 and the slot's route is a 404 afterwards.
        Assert.Equal(HttpStatusCode.NoContent, (await Server.Http.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Slots_are_kept_across_a_restart()
    {
        // A server of its own, so the restart touches no other test's server.
        await using var server = await TestServer.StartAsync();
        var slot = await CreateSlotAsync(server, "Kept");
        await server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{slot}/goto", new { tc = "02:03:04:05" });

        await server.RestartAsync();
        var kept = await GetSlotAsync(server, slot);
        Assert.Equal("Kept", kept.GetProperty("name").GetString());
        // goto to 02:03:04:05 left minutes 3 and frames 5, and the slot was never started, so
        // these are the values to find again.
        Assert.Equal(3, kept.GetProperty("currentTimecode").GetProperty("minutes").GetInt32());
        Assert.Equal(5, kept.GetProperty("currentTimecode").GetProperty("frames").GetInt32());
    }

    internal static async Task<string> CreateSlotAsync(TestServer server, string name, object? extra = null)
    {
        // When extra is given it is posted in place of the name-only body, so name is not sent and
        // callers put it in extra themselves.
        var response = await server.Http.PostAsJsonAsync("/api/v1/timecode/slots", extra ?? new { name });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // Expects 201 and returns the new slot's id, the one the slot routes take.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    internal static Task<JsonElement> GetSlotAsync(TestServer server, string id)
        => server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/timecode/slots/{id}");
}

/// <summary>Runs alone: the program's LTC output is heard on the stand-in sound device by its LTC input.</summary>
[Collection(nameof(LtcSoundDeviceCollection))]
public sealed class TimecodeLtcProgramTests
{
    [Fact]
    public async Task A_slot_bound_to_an_ltc_output_is_read_back_by_an_ltc_input()
    {
        // Its own server, in the collection that runs alone on the sound device.
        await using var server = await TestServer.StartAsync();
        var output = await AddEndpointAsync(server, "ltc-output");
        var input = await AddEndpointAsync(server, "ltc-input");
        // The endpoint object is taken from the registry so the test can subscribe to what it
        // decodes.
        var ltcIn = (LtcInputEndpoint)server.Get<IEndpointRegistry>().GetById(input)!;
        var heard = new List<(int Hours, int Minutes, long Frame, FrameRate Rate)>();
        ltcIn.TimecodeReceived += (_, e) =>
        {
            // Each heard frame is added under the list's lock, which every later read takes too;
            // ToFrameNumber at 25 fps turns the timecode into one number to check order by.
            lock (heard) heard.Add((e.Timecode.Hours, e.Timecode.Minutes, e.Timecode.ToFrameNumber(FrameRate.Fps25), e.FrameRate));
        };

        // The bound slot runs an hour behind what its output is to play; a second slot names the
        // same output without enabling it and must not be heard.
        var slot = await BoundSlotAsync(server, "To LTC", output, enabled: true);
        var muted = await BoundSlotAsync(server, "Muted", output, enabled: false);
        // With the binding's 3 600 000 ms offset, 09:20:30:00 plays out as 10:20:30:00, the hour
        // 10, minute 20 that the wait below looks for.
        await server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{slot}/goto", new { tc = "09:20:30:00" });
        // The muted slot runs from 05:00:00:00 until it reaches frame 12; hours 5 or 6, its time
        // without and with the offset, must never be heard.
        await server.Http.PostAsJsonAsync($"/api/v1/timecode/slots/{muted}/goto", new { tc = "05:00:00:00" });
        await server.Http.PostAsync($"/api/v1/timecode/slots/{muted}/start", null);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await TimecodeProgramTests.GetSlotAsync(server, muted)).GetProperty("currentTimecode").GetProperty("frames").GetInt32() >= 12));
        // A third slot takes its input from the LTC input and follows what it reads.
        var follower = await TimecodeProgramTests.CreateSlotAsync(server, "From LTC", new { name = "From LTC", inputEndpointId = input });
        // The bound slot is started only after the follower exists.
        await server.Http.PostAsync($"/api/v1/timecode/slots/{slot}/start", null);

        Assert.True(await TestServer.WaitUntilAsync(() =>
        {
            // Five frames heard at 10:20 show the offset output is being decoded; the second
            // argument of this wait is 15.
            lock (heard) return Task.FromResult(heard.Count(tc => tc.Hours == 10 && tc.Minutes == 20) >= 5);
        }, 15));
        lock (heard)
        {
            Assert.DoesNotContain(heard, tc => tc.Hours is 5 or 6);
            // The frames are read in order (a goto cues the first one, so it may come twice), at the slot's rate.
            var frames = heard.Where(tc => tc.Hours == 10).Select(tc => tc.Frame).ToList();
            // Order() keeps equal values in place, so a repeated first frame passes while any step
            // backwards fails.
            Assert.Equal(frames.Order(), frames);
            Assert.All(heard, tc => Assert.Equal(FrameRate.Fps25, tc.Rate));
        }
        // The follower reaches hour 10, the offset time read from the input, not the bound slot's
        // own hour 9.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await TimecodeProgramTests.GetSlotAsync(server, follower)).GetProperty("currentTimecode").GetProperty("hours").GetInt32() == 10));
    }

    /// <summary>
    /// Both bound slots run at 25 fps and bind the output with a one-hour offset; only
    /// enabledOutputs differs, empty for the muted one.
    /// </summary>
    private static Task<string> BoundSlotAsync(TestServer server, string name, string output, bool enabled)
        => TimecodeProgramTests.CreateSlotAsync(server, name, new
        {
            name,
            frameRate = new { framesPerSecond = 25, isDropFrame = false, fps = 25.0 },
            outputEndpointIds = new[] { output },
            outputBindings = new[] { new { endpointId = output, offsetMs = 3_600_000 } },
            enabledOutputs = enabled ? new[] { output } : [],
        });

    /// <summary>
    /// Adds an endpoint of the given provider type, with no properties and a random id suffix,
    /// expects 200 and returns the id.
    /// </summary>
    private static async Task<string> AddEndpointAsync(TestServer server, string providerType)
    {
        var id = providerType + "-" + Guid.NewGuid().ToString("N")[..8];
        var response = await server.Http.PostAsJsonAsync("/api/v1/endpoints",
            new { id, providerType, name = id, autoStart = true, properties = new { } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return id;
    }
}
