/*
 * Integration tests that start the whole program once per test class and drive its audio features
 * the way a client would: over HTTP routes, through the command bus and via the show hub.
 * AudioServerFixture must run AudioTestSupport.Init before TestServer.StartAsync, so the
 * environment change is made before the engine starts. Each test writes its own sine-tone WAV
 * files into a temp folder for that test instance and uploads them through AudioHttp.UploadAsync.
 * It then reads the JSON replies as JsonElement through the Str/Int/Bool/Num helpers. Because
 * every test shares one server, endpoint, layout and sequence ids are random, and most tests that
 * leave looping players running end with audio.stop_all.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using TelreLia.Tests.Ai;
using TelreLia.Tests.AudioNetwork;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Audio;

/// <summary>The program with the engine allowed on the stand-in sound device (no service-host variable).</summary>
public sealed class AudioServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; it stays null until xUnit has run that method, which happens
    /// before any test of the class reads it.
    /// </summary>
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Touching AudioTestSupport runs its static constructor, which clears INVOCATION_ID; this
        // has to happen before the server starts, or the engine could start as a headless service.
        AudioTestSupport.Init();
        Server = await TestServer.StartAsync();
    }

    /// <summary>
    /// Runs once after the last test of the class, so all tests share this one server and its
    /// state.
    /// </summary>
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class AudioProgramTests(AudioServerFixture fixture) : IClassFixture<AudioServerFixture>, IDisposable
{
    /// <summary>
    /// Route prefix for the audio API; other route families such as sfx, endpoints and smpte2110
    /// are written out in full.
    /// </summary>
    private const string Api = "/api/v1/audio";
    private const HttpStatusCode NotFound = HttpStatusCode.NotFound, BadRequest = HttpStatusCode.BadRequest;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    private readonly string _dir = AudioTestSupport.NewTempDir();
    private TestServer Server => fixture.Server;
    private HttpClient Http => Server.Http;

    /// <summary>
    /// Recursive delete, because tests leave WAV, text and MP3 files in the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task An_uploaded_wav_is_analysed_and_its_stream_returns_its_bytes()
    {
        // One second of a 440 Hz stereo tone at 48 kHz and half scale.
        var path = Wav("bell.wav", 1);

        var file = await UploadAsync(path);
        var id = file.Str("id");
        // The peaks are read only once the library entry reports analysisStatus 2, which the test
        // treats as finished analysis; the condition is polled with a limit of 60 passed to
        // TestServer.WaitUntilAsync.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"{Api}/library/{id}")).Int("analysisStatus") == 2, 60));
        var peaks = await Http.GetFromJsonAsync<JsonElement>($"{Api}/library/{id}/peaks");
        using var stream = await Http.GetAsync($"{Api}/library/{id}/stream");
        // Range 0–3 asks for the first four bytes, which in a WAV file are the ASCII "RIFF"
        // marker, so the reply is expected to be 206 with exactly those bytes.
        using var range = new HttpRequestMessage(HttpMethod.Get, $"{Api}/library/{id}/stream") { Headers = { Range = new RangeHeaderValue(0, 3) } };
        using var head = await Http.SendAsync(range);

        Assert.Equal(("bell.wav", 48000, 2), (file.Str("fileName"), file.Int("sampleRate"), file.Int("channels")));
        // The tone was written at amplitude 0.5, so the first peak bin should sit near 0.5; the
        // 0.45–0.55 band allows for 16-bit rounding and binning.
        Assert.InRange(peaks.GetProperty("peaks")[0][0].GetDouble(), 0.45, 0.55);
        Assert.Equal("audio/wav", stream.Content.Headers.ContentType!.MediaType);
        // The full stream must return the uploaded file byte for byte, not a re-encoded copy.
        Assert.Equal(await File.ReadAllBytesAsync(path), await stream.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.PartialContent, head.StatusCode);
        Assert.Equal("RIFF"u8.ToArray(), await head.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_player_starts_is_listed_and_stops_and_audio_play_plays_a_library_name()
    {
        // A two-second file with looping on keeps the player alive while the list is read.
        var file = await UploadAsync(Wav("walk-in.wav", 2));
        var fileId = file.Str("id");

        var started = await PostAsync($"{Api}/players", new { audioFileId = fileId, loop = true, playerTag = "walk-in" });
        var playerId = started.Str("id");
        var listed = await PlayersAsync();
        var stopped = await PostAsync($"{Api}/players/{playerId}/stop");
        var afterStop = await PlayersAsync();
        var played = await Server.CommandAsync("audio.play", new { file = "WALK-IN" });
        var byCommand = await PlayersAsync();
        var stopAll = await Server.CommandAsync("audio.stop_all");

        Assert.Equal((0, "walk-in", true), (started.Int("state"), started.Str("playerTag"), started.Bool("isLooping")));
        Assert.Contains(listed, p => p.Str("id") == playerId);
        Assert.Equal(3, stopped.Int("state"));
        Assert.DoesNotContain(afterStop, p => p.Str("id") == playerId);
        Assert.True(played.Bool("success"));
        Assert.Equal(fileId, played.GetProperty("data").Str("audioFileId"));
        Assert.Contains(byCommand, p => p.Str("id") == played.GetProperty("data").Str("id"));
        Assert.True(stopAll.Bool("success"));
        // Stopping may finish after the command returns, so the player list is polled until it is
        // empty rather than checked once.
        Assert.True(await TestServer.WaitUntilAsync(async () => (await PlayersAsync()).Count == 0));
    }

    [Fact]
    public async Task An_outputs_mixer_takes_its_volume_and_a_spatial_players_levels_follow_its_moved_output()
    {
        // A random suffix keeps this endpoint from clashing with endpoints that other tests create
        // on the shared server.
        var ep = "stage-" + Guid.NewGuid().ToString("N")[..8];
        await PostAsync("/api/v1/endpoints", new { id = ep, providerType = "local-audio", name = "Stage", autoStart = true, properties = new { } });
        // The route sets 0.25, then the command sets 0.5. The later read shows 0.5, which proves
        // both paths write the same mixer.
        using var put = await Http.PutAsJsonAsync($"{Api}/mixers/{ep}", new { masterVolume = 0.25 });
        var byRoute = await put.Content.ReadFromJsonAsync<JsonElement>();
        await Server.CommandAsync("audio.mixer.setMasterVolume", new { endpointId = ep, volume = 0.5 });
        var mixer = (await Http.GetFromJsonAsync<List<JsonElement>>($"{Api}/mixers"))!.Single(m => m.Str("endpointId") == ep);

        Assert.Equal(0.25, byRoute.Num("masterVolume"));
        Assert.Equal((0.5, true), (mixer.Num("masterVolume"), mixer.Bool("isRunning")));

        // Two speakers sit at x = -1 (channel 0) and x = 1 (channel 1) on the new endpoint, and
        // the output starts at x = -0.8, close to the left speaker.
        Guid layout = Guid.NewGuid(), left = Guid.NewGuid(), right = Guid.NewGuid(), output = Guid.NewGuid();
        using var saved = await Http.PutAsJsonAsync($"{Api}/spatial/layouts/{layout}", new
        {
            name = "Stage",
            speakers = new[] { new { id = left, name = "L", deviceId = ep, x = -1.0, channels = new[] { 0 } }, new { id = right, name = "R", deviceId = ep, x = 1.0, channels = new[] { 1 } } },
            outputs = new[] { new { id = output, name = "Voice", x = -0.8 } },
        });
        saved.EnsureSuccessStatusCode();
        var file = await UploadAsync(Wav("voice.wav", 1));
        // The sink id "spatial:{output}" routes the player through the spatial output rather than
        // a plain endpoint.
        var player = await PostAsync($"{Api}/players", new { audioFileId = file.Str("id"), loop = true, outputSinkId = $"spatial:{output}" });
        var before = await LevelsAsync(player.Str("id")!);
        // Moving the output to x = 0.9 puts it next to the right speaker, so the balance of levels
        // should flip.
        using var moved = await Http.PutAsJsonAsync($"{Api}/spatial/outputs/{output}", new { x = 0.9 });
        var after = await LevelsAsync(player.Str("id")!);
        await Server.CommandAsync("audio.stop_all");

        Assert.Equal(0.9, (await moved.Content.ReadFromJsonAsync<JsonElement>()).Num("x"));
        // A factor of five demands a clear pan, not a small tilt: left must be more than five
        // times right before the move, and the reverse after it.
        Assert.True(before[left.ToString()] > 5 * before[right.ToString()]);
        Assert.True(after[right.ToString()] > 5 * after[left.ToString()]);
    }

    [Fact]
    public async Task A_spatial_players_levels_follow_an_output_that_dmx_moves()
    {
        // Both endpoints get random ids from EndpointAsync and start automatically, because
        // autoStart is true.
        var ep = await EndpointAsync("local-audio", new { });
        var desk = await EndpointAsync("virtual-dmx", new { });
        // As in the previous test, the output starts near the left speaker. Here it is also placed
        // under DMX control, with channel 1 driving x and channel 2 driving y from the virtual
        // desk.
        Guid layout = Guid.NewGuid(), left = Guid.NewGuid(), right = Guid.NewGuid(), output = Guid.NewGuid();
        using var saved = await Http.PutAsJsonAsync($"{Api}/spatial/layouts/{layout}", new
        {
            name = "Desk",
            speakers = new[] { new { id = left, name = "L", deviceId = ep, x = -1.0, y = -1.0, channels = new[] { 0 } }, new { id = right, name = "R", deviceId = ep, x = 1.0, y = -1.0, channels = new[] { 1 } } },
            outputs = new[] { new { id = output, name = "Voice", x = -0.8, y = -1.0, dmxControlEnabled = true, dmxSourceEndpointId = desk, dmxChannelX = 1, dmxChannelY = 2 } },
        });
        saved.EnsureSuccessStatusCode();
        var file = await UploadAsync(Wav("dmx-voice.wav", 1));
        var player = (await PostAsync($"{Api}/players", new { audioFileId = file.Str("id"), loop = true, outputSinkId = $"spatial:{output}" })).Str("id")!;
        var before = await LevelsAsync(player);

        // Channel 1 at 250 puts the output at x = 0.96; channel 2 at 0 keeps it on the speakers' row.
        var set = await Server.CommandAsync("dmx.virtual.set", new { endpointId = desk, channel = 1, value = 250 });
        // A DMX value reaches the spatial engine some time after the command, so the levels are
        // polled; "is var l" binds one read so both speakers are compared from the same snapshot.
        var followed = await TestServer.WaitUntilAsync(async () => await LevelsAsync(player) is var l && l[right.ToString()] > 5 * l[left.ToString()]);
        await Server.CommandAsync("audio.stop_all");

        Assert.True(set.Bool("success"));
        Assert.True(before[left.ToString()] > 5 * before[right.ToString()]);
        Assert.True(followed, "the player's levels did not follow the output DMX moved");
    }

    [Fact]
    public async Task The_show_hub_sends_audio_meters_with_a_playing_players_levels()
    {
        var id = (await UploadAsync(Wav("meter.wav", 1))).Str("id");
        var meters = new ConcurrentQueue<JsonElement>();
        // A real SignalR client on /hubs/show, started before the player so that no meter push is
        // missed.
        await using var hub = new HubConnectionBuilder().WithUrl(Server.BaseUrl + "/hubs/show").Build();
        // The first hub argument is ignored. A concurrent queue is used because the handler runs
        // on the connection's threads while the polling lambda reads it.
        hub.On<string, JsonElement>("audioMeters", (_, data) => meters.Enqueue(data));
        await hub.StartAsync();

        var player = (await PostAsync($"{Api}/players", new { audioFileId = id, loop = true })).Str("id");
        // The tone is written at 0.5, so a peak between 0.3 and 0.7 shows that the meter carries
        // this player's real level.
        var heard = await TestServer.WaitUntilAsync(() => Task.FromResult(meters.Any(m =>
            m.GetProperty("players").EnumerateArray().Any(p => p.Str("id") == player && p.Num("peak") is > 0.3 and < 0.7))));
        await Server.CommandAsync("audio.stop_all");

        Assert.True(heard, "no audioMeters push carried the player's level");
    }

    [Fact]
    public async Task A_cartwall_tile_a_playlist_and_a_sequence_with_a_follow_cue_play()
    {
        // A 0.4-second sting keeps the sequence's follow cue and the playlist steps quick.
        var id = (await UploadAsync(Wav("sting.wav", 0.4))).Str("id");
        var page = await PostAsync($"{Api}/cartwall/pages", new
        {
            name = "Show",
            buttons = new object[] { new { row = 0, column = 0, audioFileId = id, config = new { triggerMode = "Momentary", playerTag = "hold" } } },
        });
        var pageId = page.Str("id");

        var down = await PostAsync($"{Api}/cartwall/pages/{pageId}/tiles/0,0/down");
        var held = await PlayersAsync();
        var up = await PostAsync($"{Api}/cartwall/pages/{pageId}/tiles/0,0/up");

        Assert.Equal(("played", "hold"), (down.Str("outcome"), down.GetProperty("player").Str("playerTag")));
        Assert.Contains(held, p => p.Str("playerTag") == "hold");
        Assert.Equal("stopped", up.Str("outcome"));
        Assert.DoesNotContain(await PlayersAsync(), p => p.Str("playerTag") == "hold");

        var playlist = await PostAsync($"{Api}/playlists", new { name = "Walk-in", items = new[] { new { audioFileId = id }, new { audioFileId = id } } });
        // A playlist is addressed here by the tag "PL" plus its number; the later test addresses
        // it by id.
        var tag = "PL" + playlist.Int("number");
        var start = await PostAsync($"{Api}/playlists/{tag}/start");
        var next = await PostAsync($"{Api}/playlists/{tag}/next");
        var stop = await PostAsync($"{Api}/playlists/{tag}/stop");

        Assert.Equal((true, 0), (start.Bool("isPlaying"), start.Int("index")));
        Assert.Equal((true, 1), (next.Bool("isPlaying"), next.Int("index")));
        Assert.Equal(playlist.GetProperty("items")[1].Str("id"), next.Str("itemId"));
        Assert.False(stop.Bool("isPlaying"));

        // Three cues: one plain, one with timing 2 and one with action 9 and no audio.
        Guid sequence = Guid.NewGuid(), intro = Guid.NewGuid(), follow = Guid.NewGuid(), last = Guid.NewGuid();
        await PostAsync($"{Api}/sequences", new
        {
            id = sequence,
            name = "Act 1",
            cues = new object[]
            {
                new { id = intro, name = "Intro", audioFileId = id },
                new { id = follow, name = "Then", timing = 2, audioFileId = id },
                new { id = last, name = "Out", action = 9 },
            },
        });
        var go = await PostAsync($"{Api}/sequences/{sequence}/go");
        // Sequence players carry the tag "sequence:{id}", which separates them from players left
        // by earlier steps.
        var first = (await PlayersAsync()).Where(p => p.Str("playerTag") == $"sequence:{sequence}").Select(p => p.Str("id")).ToList();

        Assert.Equal((1, intro.ToString(), last.ToString()), (go.Int("state"), go.Str("currentCueId"), go.Str("nextCueId")));
        Assert.Single(first);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"{Api}/sequences/{sequence}/state")).Str("currentCueId") == follow.ToString()));
        // The follow cue must start a new player, distinct from the intro's one.
        Assert.Contains(await PlayersAsync(), p => p.Str("playerTag") == $"sequence:{sequence}" && p.Str("id") != first[0]);
    }

    [Fact]
    public async Task Freesound_sounds_are_searched_previewed_and_imported_and_elevenlabs_audio_is_generated_and_saved()
    {
        var mp3 = await File.ReadAllBytesAsync(AudioTestSupport.Encode(Wav("slam.wav", 1), Path.Combine(_dir, "slam.mp3")));
        using var freesound = new AudioNetFreesoundStandIn("k3y", new(101, "Door slam.wav", ["door", "slam"], 1.8, 50, mp3), new(102, "Rain", ["rain"], 30, 10, mp3));
        await using var eleven = await ElevenLabsStandIn.StartAsync("xi-k3y");
        eleven.Audio = mp3;
        var fs = await EndpointAsync("freesound", new { apiKey = "k3y", apiUrl = freesound.ApiUrl });
        var el = await EndpointAsync("elevenlabs", new { apiKey = "xi-k3y", baseUrl = eleven.BaseUrl });

        var found = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/sfx/{fs}/search?q=door");
        // No body: the preview plays on the main output.
        var preview = await PostAsync($"/api/v1/sfx/{fs}/items/101/preview");
        await PostAsync("/api/v1/sfx/preview/stop");
        var imported = await PostAsync($"/api/v1/sfx/{fs}/items/101/import");
        var generated = await PostAsync($"/api/v1/sfx/{el}/generate", new { prompt = "a heavy door slams" });
        var cacheId = generated.Str("id");
        var audio = await Http.GetByteArrayAsync($"/api/v1/sfx/cache/{cacheId}/audio");
        var saved = await PostAsync($"/api/v1/sfx/cache/{cacheId}/save", new { fileName = "slam-generated" });

        Assert.Equal("101", Assert.Single(found.GetProperty("items").EnumerateArray()).Str("id"));
        Assert.Equal((0, "sfx-preview"), (preview.Int("state"), preview.Str("playerTag")));
        // The import keeps the sound's name but ends it in ".mp3", matching the bytes served, and
        // copies the sound's tags.
        Assert.Equal("Door slam.mp3", imported.Str("fileName"));
        Assert.Equal(["door", "slam"], imported.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(mp3, audio);
        // Saving a cache entry appends ".mp3" to the given name, and the stored size must equal
        // the generated bytes.
        Assert.Equal(("slam-generated.mp3", mp3.Length), (saved.Str("fileName"), saved.Int("fileSize")));
        Assert.Equal(HttpStatusCode.OK, await StatusAsync("GET", $"{Api}/library/{saved.Str("id")}/stream"));
    }

    [Fact]
    public async Task An_st2110_sdp_is_built_and_parsed_back_and_a_non_audio_one_is_refused()
    {
        var built = await PostAsync("/api/v1/smpte2110/sdp/build", new
        {
            sessionName = "Stage mix", sessionId = 42, sessionVersion = 7, originatorAddress = "10.0.0.5",
            multicastAddress = "239.69.1.2", port = 5004, payloadType = 97, sampleRate = 48000, channels = 8, packetTimeMs = 0.125, ptpDomain = 127,
        });
        var sdp = built.Str("sdp")!;
        var parsed = await PostAsync("/api/v1/smpte2110/sdp/parse", new { sdp });
        // An SDP whose only media line is video must be refused with 400.
        using var video = await Http.PostAsJsonAsync("/api/v1/smpte2110/sdp/parse", new { sdp = "v=0\r\nm=video 5004 RTP/AVP 96\r\n" });

        // Payload 97 is mapped to L24 at 48000 Hz with 8 channels, taken from the request.
        Assert.Contains("a=rtpmap:97 L24/48000/8", sdp);
        // The PTP reference clock line ends with the domain 127 from the request.
        Assert.Contains("a=ts-refclk:ptp=IEEE1588-2008:00-00-00-FF-FE-00-00-00:127", sdp);
        // The raw JSON text is compared, so property order matters and any extra field in the
        // parse result would fail the test.
        Assert.Equal("""{"multicastAddress":"239.69.1.2","port":5004,"channels":8,"sampleRate":48000,"payloadType":97,"packetTimeMs":0.125,"originatorAddress":"10.0.0.5"}""",
            parsed.GetRawText());
        Assert.Equal(BadRequest, video.StatusCode);
    }

    [Fact]
    public async Task Library_and_player_routes_refuse_what_cannot_play_and_answer_404_for_unknown_ids()
    {
        var text = Path.Combine(_dir, "notes.txt");
        var broken = Path.Combine(_dir, "broken.wav");
        // One file is plain text, and the other starts with "RIFF" but holds no valid WAV data;
        // both must be refused on upload.
        await File.WriteAllTextAsync(text, "cue list");
        await File.WriteAllBytesAsync(broken, "RIFF not really a wave file"u8.ToArray());
        var unknown = Guid.NewGuid();

        // A JSON body instead of a multipart form is refused with 400.
        Assert.Equal(BadRequest, await StatusAsync("POST", $"{Api}/library", new { }));
        Assert.Equal(BadRequest, (await AudioHttp.UploadAsync(Http, text)).Status);
        Assert.Equal(BadRequest, (await AudioHttp.UploadAsync(Http, broken)).Status);
        // A refused upload must leave no entry behind in the library list.
        Assert.DoesNotContain((await Http.GetFromJsonAsync<List<JsonElement>>($"{Api}/library"))!, f => f.Str("fileName") == "broken.wav");
        await AssertNotFoundAsync(("GET", $"{Api}/library/{unknown}"), ("GET", $"{Api}/library/{unknown}/stream"),
            ("GET", $"{Api}/library/{unknown}/peaks"), ("GET", $"{Api}/players/{unknown}"), ("POST", $"{Api}/players/{unknown}/stop"));

        var id = (await UploadAsync(Wav("loop.wav", 1))).Str("id");
        var player = (await PostAsync($"{Api}/players", new { audioFileId = id, loop = true })).Str("id");
        await PostAsync($"{Api}/players/{player}/pause");
        // A second pause on a player that is already paused is expected to answer 400 rather than
        // succeed.
        var pausedAgain = await StatusAsync("POST", $"{Api}/players/{player}/pause");
        var resumed = await PostAsync($"{Api}/players/{player}/resume");
        var missing = await Server.CommandAsync("audio.play", new { file = "no-such-cue" });
        var noPlayer = await Server.CommandAsync("audio.stop", new { playerId = "no-such-player" });
        await Server.CommandAsync("audio.stop_all");

        Assert.Equal(BadRequest, pausedAgain);
        Assert.Equal(0, resumed.Int("state"));
        Assert.False(missing.Bool("success"));
        Assert.False(noPlayer.Bool("success"));
        // Deleting answers 204; afterwards the stream and a second delete must both answer 404.
        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync("DELETE", $"{Api}/library/{id}"));
        await AssertNotFoundAsync(("GET", $"{Api}/library/{id}/stream"), ("DELETE", $"{Api}/library/{id}"));
    }

    [Fact]
    public async Task Tiles_toggle_playlists_advance_when_an_item_ends_and_unknown_or_empty_targets_are_refused()
    {
        // A 0.3-second file lets the playlist run through both items within the polling limit.
        var id = (await UploadAsync(Wav("short.wav", 0.3))).Str("id");
        // The button at 1,1 has no audio. Pressing it answers 400, while 3,3, where there is no
        // button at all, answers 404.
        var page = (await PostAsync($"{Api}/cartwall/pages", new
        {
            name = "Rules",
            buttons = new object[] { new { row = 0, column = 0, audioFileId = id, config = new { triggerMode = "LoopToggle" } }, new { row = 1, column = 1 } },
        })).Str("id");
        var tiles = $"{Api}/cartwall/pages/{page}/tiles";

        // The command addresses the tile by row and col, the route by "row,column".
        var on = (await Server.CommandAsync("audio.cartwall.trigger", new { pageId = page, row = 0, col = 0 })).GetProperty("data");
        var looping = (await PlayersAsync()).Single(p => p.Str("id") == on.GetProperty("player").Str("id"));
        // In LoopToggle mode, releasing the tile does nothing ("none"); the second press is what
        // stops it.
        var ignoredUp = await PostAsync($"{tiles}/0,0/up");
        var off = await PostAsync($"{tiles}/0,0/down");
        // An unknown action name makes the command fail rather than fall back to a default.
        var sideways = await Server.CommandAsync("audio.cartwall.trigger", new { pageId = page, tile = "0,0", action = "sideways" });

        Assert.Equal(("played", true), (on.Str("outcome"), looping.Bool("isLooping")));
        Assert.Equal(("none", "stopped"), (ignoredUp.Str("outcome"), off.Str("outcome")));
        Assert.False(sideways.Bool("success"));
        Assert.Equal(BadRequest, await StatusAsync("POST", $"{tiles}/1,1/down"));

        var playlist = (await PostAsync($"{Api}/playlists", new { name = "Auto", items = new[] { new { audioFileId = id }, new { audioFileId = id } } })).Str("id");
        var empty = (await PostAsync($"{Api}/playlists", new { name = "Empty" })).Str("id");
        await PostAsync($"{Api}/playlists/{playlist}/start");
        // When the first item ends, the playlist must advance to index 1 and still be playing.
        Assert.True(await TestServer.WaitUntilAsync(async () => await StateAsync(playlist!) is var s && s.Int("index") == 1 && s.Bool("isPlaying")));
        Assert.True(await TestServer.WaitUntilAsync(async () => !(await StateAsync(playlist!)).Bool("isPlaying")));
        Assert.Equal(1, (await StateAsync(playlist!)).Int("index"));
        // Starting a playlist with no items is refused with 400.
        Assert.Equal(BadRequest, await StatusAsync("POST", $"{Api}/playlists/{empty}/start"));
        Assert.False((await Server.CommandAsync("audio.mixer.setMasterVolume", new { endpointId = "no-such-output", volume = 0.5 })).Bool("success"));
        await AssertNotFoundAsync(("POST", $"{tiles}/3,3/down"), ("POST", $"{Api}/cartwall/pages/{Guid.NewGuid()}/tiles/0,0/down"),
            ("POST", $"{Api}/playlists/PL999/start"), ("POST", $"{Api}/playlists/{playlist}/items/{Guid.NewGuid()}/play"),
            ("POST", $"{Api}/sequences/{Guid.NewGuid()}/go"), ("PUT", $"{Api}/mixers/no-such-output"), ("PUT", $"{Api}/spatial/outputs/{Guid.NewGuid()}"));
    }

    [Fact]
    public async Task Cloud_sfx_and_speaker_routes_answer_404_for_unknown_targets_and_pass_on_refusals()
    {
        using var freesound = new AudioNetFreesoundStandIn("k3y", new AudioNetFreesoundSound(101, "Door", ["door"], 1, 1, [1, 2]));
        await using var eleven = await ElevenLabsStandIn.StartAsync("xi-k3y");
        var wrongKey = await EndpointAsync("freesound", new { apiKey = "nope", apiUrl = freesound.ApiUrl });
        var fs = await EndpointAsync("freesound", new { apiKey = "k3y", apiUrl = freesound.ApiUrl });
        var el = await EndpointAsync("elevenlabs", new { apiKey = "xi-k3y", baseUrl = eleven.BaseUrl });

        using var refused = await Http.GetAsync($"/api/v1/sfx/{wrongKey}/search?q=door");
        Assert.Equal(BadRequest, refused.StatusCode);
        // The route answers 400, and its body carries the upstream 401 as "status".
        Assert.Equal(401, (await refused.Content.ReadFromJsonAsync<JsonElement>()).Int("status"));
        // The item downloads, but its bytes are no audio the library can decode.
        Assert.Equal(BadRequest, await StatusAsync("POST", $"/api/v1/sfx/{fs}/items/101/import"));
        // A prompt of only whitespace counts as empty and is refused.
        Assert.Equal(BadRequest, await StatusAsync("POST", $"/api/v1/sfx/{el}/generate", new { prompt = " " }));
        Assert.Equal(BadRequest, await StatusAsync("POST", "/api/network-speakers/discover", new { ip = "" }));
        // A Freesound endpoint has no voices route, so asking it for voices answers 404 like an
        // unknown target.
        await AssertNotFoundAsync(("GET", "/api/v1/sfx/no-such-endpoint/search?q=door"), ("GET", $"/api/v1/sfx/{fs}/voices"),
            ("POST", $"/api/v1/sfx/{fs}/items/999/import"), ("GET", "/api/v1/sfx/cache/no-such-entry"), ("POST", "/api/v1/sfx/cache/no-such-entry/save"),
            ("POST", "/api/network-speakers/sonos:RINCON_NONE/stop"), ("POST", "/api/network-speakers/sonos:RINCON_NONE/sink"),
            ("GET", "/api/network-speakers/sonos:RINCON_NONE/stream.wav"));
        // An unknown voice id makes speech answer 404 rather than 400.
        Assert.Equal(NotFound, await StatusAsync("POST", $"/api/v1/sfx/{el}/speech", new { text = "Hello", voiceId = "nobody" }));
    }

    /// <summary>Sends a request (a JSON body when <paramref name="body"/> is given, else none) and returns its status.</summary>
    private async Task<HttpStatusCode> StatusAsync(string method, string path, object? body = null)
    {
        // When no body is given, the request is sent without content, not with an empty JSON
        // value.
        using var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await Http.SendAsync(request);
        return response.StatusCode;
    }

    /// <summary>
    /// A PUT is sent with an empty JSON object so the route gets a body to bind, and any other
    /// method is sent with none. The assertion message names the request that did not answer 404.
    /// </summary>
    private async Task AssertNotFoundAsync(params (string Method, string Path)[] requests)
    {
        foreach (var (method, path) in requests)
            Assert.True(await StatusAsync(method, path, method == "PUT" ? new { } : null) == NotFound, $"{method} {path}");
    }

    private async Task<JsonElement> StateAsync(string playlist) =>
        await Http.GetFromJsonAsync<JsonElement>($"{Api}/playlists/{playlist}/state");

    /// <summary>A 48 kHz stereo 440 Hz tone of <paramref name="seconds"/> at half scale in the test's folder.</summary>
    private string Wav(string name, double seconds) => AudioTestSupport.WriteWav(Path.Combine(_dir, name), 48000, 2, 0.5f, (440, seconds));

    private async Task<JsonElement> UploadAsync(string path)
    {
        var (status, file) = await AudioHttp.UploadAsync(Http, path);
        Assert.Equal(HttpStatusCode.OK, status);
        return file;
    }

    /// <summary>
    /// Asserts success, with the status and body in the message. An empty body yields a default
    /// JsonElement, and calling Str, Int, Bool or Num on that throws.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object? body = null)
    {
        // With no body, the POST carries no content at all.
        using var response = body is null ? await Http.PostAsync(path, null) : await Http.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    private async Task<List<JsonElement>> PlayersAsync() => (await Http.GetFromJsonAsync<List<JsonElement>>($"{Api}/players"))!;

    /// <summary>
    /// Levels are keyed by speaker id. The tests look them up with Guid.ToString(), which gives the
    /// lowercase hyphenated form.
    /// </summary>
    private async Task<Dictionary<string, double>> LevelsAsync(string playerId) =>
        (await Http.GetFromJsonAsync<JsonElement>($"{Api}/spatial/players/{playerId}")).GetProperty("levels")
        .EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDouble());

    /// <summary>Adds and opens an endpoint of <paramref name="providerType"/>; returns its id.</summary>
    private async Task<string> EndpointAsync(string providerType, object properties)
    {
        // The provider type plus eight hex characters keeps ids readable and unique across tests
        // on the shared server.
        var id = providerType + "-" + Guid.NewGuid().ToString("N")[..8];
        await PostAsync("/api/v1/endpoints", new { id, providerType, name = providerType, autoStart = true, properties });
        return id;
    }
}

/// <summary>
/// The upload helper, plus short JsonElement readers; the readers throw KeyNotFoundException when
/// the property is missing.
/// </summary>
internal static class AudioHttp
{
    /// <summary>Uploads a file to the library as audio/wav; the status and the stored file (default when refused).</summary>
    public static async Task<(HttpStatusCode Status, JsonElement File)> UploadAsync(HttpClient http, string path)
    {
        // Every upload is declared as audio/wav, whatever the file actually holds.
        var content = new ByteArrayContent(await File.ReadAllBytesAsync(path)) { Headers = { ContentType = new MediaTypeHeaderValue("audio/wav") } };
        using var form = new MultipartFormDataContent { { content, "file", Path.GetFileName(path) } };
        using var response = await http.PostAsync("/api/v1/audio/library", form);
        // The library answers with an array, and the first element is the stored file. A refused
        // upload returns a default element, so callers check the status first.
        return (response.StatusCode, response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<JsonElement>())[0] : default);
    }

    /// <summary>
    /// GetString returns null for a JSON null, which is why the result is nullable.
    /// </summary>
    public static string? Str(this JsonElement e, string name) => e.GetProperty(name).GetString();
    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    public static bool Bool(this JsonElement e, string name) => e.GetProperty(name).GetBoolean();
    public static double Num(this JsonElement e, string name) => e.GetProperty(name).GetDouble();
}
