using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TelreLia.Tests.Ai;
using TelreLia.Tests.AudioNetwork;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Audio;

/// <summary>The program with the engine allowed on the stand-in sound device (no service-host variable).</summary>
public sealed class AudioServerFixture : IAsyncLifetime
{
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        AudioTestSupport.Init();
        Server = await TestServer.StartAsync();
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class AudioProgramTests(AudioServerFixture fixture) : IClassFixture<AudioServerFixture>, IDisposable
{
    private readonly string _dir = AudioTestSupport.NewTempDir();
    private TestServer Server => fixture.Server;
    private HttpClient Http => Server.Http;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task An_uploaded_wav_is_analysed_and_its_stream_returns_its_bytes()
    {
        var path = AudioTestSupport.WriteWav(Path.Combine(_dir, "bell.wav"), 48000, 2, 0.5f, (440, 1));

        var file = await UploadAsync(path);
        var id = file.GetProperty("id").GetString();
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/audio/library/{id}")).GetProperty("analysisStatus").GetInt32() == 2));
        var peaks = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/audio/library/{id}/peaks");
        using var stream = await Http.GetAsync($"/api/v1/audio/library/{id}/stream");
        using var range = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/audio/library/{id}/stream") { Headers = { Range = new RangeHeaderValue(0, 3) } };
        using var head = await Http.SendAsync(range);

        Assert.Equal(("bell.wav", 48000, 2), (file.GetProperty("fileName").GetString(), file.GetProperty("sampleRate").GetInt32(), file.GetProperty("channels").GetInt32()));
        Assert.InRange(peaks.GetProperty("peaks")[0][0].GetDouble(), 0.45, 0.55);
        Assert.Equal("audio/wav", stream.Content.Headers.ContentType!.MediaType);
        Assert.Equal(await File.ReadAllBytesAsync(path), await stream.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.PartialContent, head.StatusCode);
        Assert.Equal("RIFF"u8.ToArray(), await head.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_player_starts_is_listed_and_stops_and_audio_play_plays_a_library_name()
    {
        var file = await UploadAsync(AudioTestSupport.WriteWav(Path.Combine(_dir, "walk-in.wav"), 48000, 2, 0.5f, (440, 2)));
        var fileId = file.GetProperty("id").GetString();

        var started = await PostAsync("/api/v1/audio/players", new { audioFileId = fileId, loop = true, playerTag = "walk-in" });
        var playerId = started.GetProperty("id").GetString();
        var listed = await PlayersAsync();
        var stopped = await PostAsync($"/api/v1/audio/players/{playerId}/stop", new { });
        var afterStop = await PlayersAsync();
        var played = await Server.CommandAsync("audio.play", new { file = "WALK-IN" });
        var byCommand = await PlayersAsync();
        var stopAll = await Server.CommandAsync("audio.stop_all");

        Assert.Equal((0, "walk-in", true), (started.GetProperty("state").GetInt32(), started.GetProperty("playerTag").GetString(), started.GetProperty("isLooping").GetBoolean()));
        Assert.Contains(listed, p => p.GetProperty("id").GetString() == playerId);
        Assert.Equal(3, stopped.GetProperty("state").GetInt32());
        Assert.DoesNotContain(afterStop, p => p.GetProperty("id").GetString() == playerId);
        Assert.True(played.GetProperty("success").GetBoolean());
        Assert.Equal(fileId, played.GetProperty("data").GetProperty("audioFileId").GetString());
        Assert.Contains(byCommand, p => p.GetProperty("id").GetString() == played.GetProperty("data").GetProperty("id").GetString());
        Assert.True(stopAll.GetProperty("success").GetBoolean());
        Assert.True(await TestServer.WaitUntilAsync(async () => (await PlayersAsync()).Count == 0));
    }

    [Fact]
    public async Task An_outputs_mixer_takes_its_volume_and_a_spatial_players_levels_follow_its_moved_output()
    {
        var ep = "stage-" + Guid.NewGuid().ToString("N")[..8];
        await PostAsync("/api/v1/endpoints", new { id = ep, providerType = "local-audio", name = "Stage", autoStart = true, properties = new { } });
        using var put = await Http.PutAsJsonAsync($"/api/v1/audio/mixers/{ep}", new { masterVolume = 0.25 });
        var byRoute = await put.Content.ReadFromJsonAsync<JsonElement>();
        await Server.CommandAsync("audio.mixer.setMasterVolume", new { endpointId = ep, volume = 0.5 });
        var mixer = (await Http.GetFromJsonAsync<List<JsonElement>>("/api/v1/audio/mixers"))!.Single(m => m.GetProperty("endpointId").GetString() == ep);

        Assert.Equal(0.25, byRoute.GetProperty("masterVolume").GetDouble());
        Assert.Equal((0.5, true), (mixer.GetProperty("masterVolume").GetDouble(), mixer.GetProperty("isRunning").GetBoolean()));

        Guid layout = Guid.NewGuid(), left = Guid.NewGuid(), right = Guid.NewGuid(), output = Guid.NewGuid();
        using var saved = await Http.PutAsJsonAsync($"/api/v1/audio/spatial/layouts/{layout}", new
        {
            name = "Stage",
            speakers = new[] { new { id = left, name = "L", deviceId = ep, x = -1.0, channels = new[] { 0 } }, new { id = right, name = "R", deviceId = ep, x = 1.0, channels = new[] { 1 } } },
            outputs = new[] { new { id = output, name = "Voice", x = -0.8 } },
        });
        saved.EnsureSuccessStatusCode();
        var file = await UploadAsync(AudioTestSupport.WriteWav(Path.Combine(_dir, "voice.wav"), 48000, 2, 0.5f, (440, 1)));
        var player = await PostAsync("/api/v1/audio/players", new { audioFileId = file.GetProperty("id").GetString(), loop = true, outputSinkId = $"spatial:{output}" });
        var before = await LevelsAsync(player.GetProperty("id").GetString()!);
        using var moved = await Http.PutAsJsonAsync($"/api/v1/audio/spatial/outputs/{output}", new { x = 0.9 });
        var after = await LevelsAsync(player.GetProperty("id").GetString()!);
        await Server.CommandAsync("audio.stop_all");

        Assert.Equal(0.9, (await moved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("x").GetDouble());
        Assert.True(before[left.ToString()] > 5 * before[right.ToString()]);
        Assert.True(after[right.ToString()] > 5 * after[left.ToString()]);
    }

    [Fact]
    public async Task A_cartwall_tile_a_playlist_and_a_sequence_with_a_follow_cue_play()
    {
        var id = (await UploadAsync(AudioTestSupport.WriteWav(Path.Combine(_dir, "sting.wav"), 48000, 2, 0.5f, (440, 0.4)))).GetProperty("id").GetString();
        var page = await PostAsync("/api/v1/audio/cartwall/pages", new
        {
            name = "Show",
            buttons = new object[] { new { row = 0, column = 0, audioFileId = id, config = new { triggerMode = "Momentary", playerTag = "hold" } } },
        });
        var pageId = page.GetProperty("id").GetString();

        var down = await PostAsync($"/api/v1/audio/cartwall/pages/{pageId}/tiles/0,0/down", new { });
        var held = await PlayersAsync();
        var up = await PostAsync($"/api/v1/audio/cartwall/pages/{pageId}/tiles/0,0/up", new { });

        Assert.Equal(("played", "hold"), (down.GetProperty("outcome").GetString(), down.GetProperty("player").GetProperty("playerTag").GetString()));
        Assert.Contains(held, p => p.GetProperty("playerTag").GetString() == "hold");
        Assert.Equal("stopped", up.GetProperty("outcome").GetString());
        Assert.DoesNotContain(await PlayersAsync(), p => p.GetProperty("playerTag").GetString() == "hold");

        var playlist = await PostAsync("/api/v1/audio/playlists", new { name = "Walk-in", items = new[] { new { audioFileId = id }, new { audioFileId = id } } });
        var tag = "PL" + playlist.GetProperty("number").GetInt32();
        var start = await PostAsync($"/api/v1/audio/playlists/{tag}/start", new { });
        var next = await PostAsync($"/api/v1/audio/playlists/{tag}/next", new { });
        var stop = await PostAsync($"/api/v1/audio/playlists/{tag}/stop", new { });

        Assert.Equal((true, 0), (start.GetProperty("isPlaying").GetBoolean(), start.GetProperty("index").GetInt32()));
        Assert.Equal((true, 1), (next.GetProperty("isPlaying").GetBoolean(), next.GetProperty("index").GetInt32()));
        Assert.Equal(playlist.GetProperty("items")[1].GetProperty("id").GetString(), next.GetProperty("itemId").GetString());
        Assert.False(stop.GetProperty("isPlaying").GetBoolean());

        Guid sequence = Guid.NewGuid(), intro = Guid.NewGuid(), follow = Guid.NewGuid(), last = Guid.NewGuid();
        await PostAsync("/api/v1/audio/sequences", new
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
        var go = await PostAsync($"/api/v1/audio/sequences/{sequence}/go", new { });
        var first = (await PlayersAsync()).Where(p => p.GetProperty("playerTag").GetString() == $"sequence:{sequence}").Select(p => p.GetProperty("id").GetString()).ToList();

        Assert.Equal((1, intro.ToString(), last.ToString()), (go.GetProperty("state").GetInt32(), go.GetProperty("currentCueId").GetString(), go.GetProperty("nextCueId").GetString()));
        Assert.Single(first);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/audio/sequences/{sequence}/state")).GetProperty("currentCueId").GetString() == follow.ToString()));
        Assert.Contains(await PlayersAsync(), p => p.GetProperty("playerTag").GetString() == $"sequence:{sequence}" && p.GetProperty("id").GetString() != first[0]);
    }

    [Fact]
    public async Task Freesound_sounds_are_searched_previewed_and_imported_and_elevenlabs_audio_is_generated_and_saved()
    {
        var mp3 = await File.ReadAllBytesAsync(AudioTestSupport.Encode(
            AudioTestSupport.WriteWav(Path.Combine(_dir, "slam.wav"), 48000, 2, 0.5f, (440, 1)), Path.Combine(_dir, "slam.mp3")));
        using var freesound = new AudioNetFreesoundStandIn("k3y",
            new(101, "Door slam.wav", ["door", "slam"], 1.8, 50, mp3), new(102, "Rain", ["rain"], 30, 10, mp3));
        await using var eleven = await ElevenLabsStandIn.StartAsync("xi-k3y");
        eleven.Audio = mp3;
        var fs = await EndpointAsync("freesound", new { apiKey = "k3y", apiUrl = freesound.ApiUrl });
        var el = await EndpointAsync("elevenlabs", new { apiKey = "xi-k3y", baseUrl = eleven.BaseUrl });

        var found = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/sfx/{fs}/search?q=door");
        var preview = await PostAsync($"/api/v1/sfx/{fs}/items/101/preview", new { });
        await PostAsync("/api/v1/sfx/preview/stop", new { });
        var imported = await PostAsync($"/api/v1/sfx/{fs}/items/101/import", new { });
        var generated = await PostAsync($"/api/v1/sfx/{el}/generate", new { prompt = "a heavy door slams" });
        var cacheId = generated.GetProperty("id").GetString();
        var audio = await Http.GetByteArrayAsync($"/api/v1/sfx/cache/{cacheId}/audio");
        var saved = await PostAsync($"/api/v1/sfx/cache/{cacheId}/save", new { fileName = "slam-generated" });

        Assert.Equal("101", Assert.Single(found.GetProperty("items").EnumerateArray()).GetProperty("id").GetString());
        Assert.Equal((0, "sfx-preview"), (preview.GetProperty("state").GetInt32(), preview.GetProperty("playerTag").GetString()));
        Assert.Equal("Door slam.mp3", imported.GetProperty("fileName").GetString());
        Assert.Equal(["door", "slam"], imported.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(mp3, audio);
        Assert.Equal(("slam-generated.mp3", mp3.Length), (saved.GetProperty("fileName").GetString(), saved.GetProperty("fileSize").GetInt32()));
        var library = await Http.GetFromJsonAsync<List<JsonElement>>("/api/v1/audio/library");
        Assert.Contains(library!, f => f.GetProperty("id").GetString() == saved.GetProperty("id").GetString());
    }

    [Fact]
    public async Task An_st2110_sdp_is_built_and_parsed_back_and_a_non_audio_one_is_refused()
    {
        var built = await PostAsync("/api/v1/smpte2110/sdp/build", new
        {
            sessionName = "Stage mix", sessionId = 42, sessionVersion = 7, originatorAddress = "10.0.0.5",
            multicastAddress = "239.69.1.2", port = 5004, payloadType = 97, sampleRate = 48000, channels = 8, packetTimeMs = 0.125, ptpDomain = 127,
        });
        var sdp = built.GetProperty("sdp").GetString()!;
        var parsed = await PostAsync("/api/v1/smpte2110/sdp/parse", new { sdp });
        using var video = await Http.PostAsJsonAsync("/api/v1/smpte2110/sdp/parse", new { sdp = "v=0\r\nm=video 5004 RTP/AVP 96\r\n" });

        Assert.Contains("a=rtpmap:97 L24/48000/8", sdp);
        Assert.Contains("a=ts-refclk:ptp=IEEE1588-2008:00-00-00-FF-FE-00-00-00:127", sdp);
        Assert.Equal(("239.69.1.2", 5004, 8, 48000, 0.125, "10.0.0.5"), (parsed.GetProperty("multicastAddress").GetString(), parsed.GetProperty("port").GetInt32(),
            parsed.GetProperty("channels").GetInt32(), parsed.GetProperty("sampleRate").GetInt32(), parsed.GetProperty("packetTimeMs").GetDouble(),
            parsed.GetProperty("originatorAddress").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, video.StatusCode);
    }

    [Fact]
    public async Task Library_and_player_routes_refuse_what_cannot_play_and_answer_404_for_unknown_ids()
    {
        var text = Path.Combine(_dir, "notes.txt");
        var broken = Path.Combine(_dir, "broken.wav");
        await File.WriteAllTextAsync(text, "cue list");
        await File.WriteAllBytesAsync(broken, "RIFF not really a wave file"u8.ToArray());
        var unknown = Guid.NewGuid();

        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/v1/audio/library", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, await UploadStatusAsync(text));
        Assert.Equal(HttpStatusCode.BadRequest, await UploadStatusAsync(broken));
        Assert.DoesNotContain((await Http.GetFromJsonAsync<List<JsonElement>>("/api/v1/audio/library"))!, f => f.GetProperty("fileName").GetString() == "broken.wav");
        foreach (var path in new[] { $"library/{unknown}", $"library/{unknown}/stream", $"library/{unknown}/peaks", $"players/{unknown}" })
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/audio/" + path)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsJsonAsync($"/api/v1/audio/players/{unknown}/stop", new { })).StatusCode);

        var id = (await UploadAsync(AudioTestSupport.WriteWav(Path.Combine(_dir, "loop.wav"), 48000, 2, 0.5f, (440, 1)))).GetProperty("id").GetString();
        var player = (await PostAsync("/api/v1/audio/players", new { audioFileId = id, loop = true })).GetProperty("id").GetString();
        await PostAsync($"/api/v1/audio/players/{player}/pause", new { });
        using var pausedAgain = await Http.PostAsJsonAsync($"/api/v1/audio/players/{player}/pause", new { });
        var resumed = await PostAsync($"/api/v1/audio/players/{player}/resume", new { });
        var missing = await Server.CommandAsync("audio.play", new { file = "no-such-cue" });
        var noPlayer = await Server.CommandAsync("audio.stop", new { playerId = "no-such-player" });
        await Server.CommandAsync("audio.stop_all");
        using var deleted = await Http.DeleteAsync($"/api/v1/audio/library/{id}");

        Assert.Equal(HttpStatusCode.BadRequest, pausedAgain.StatusCode);
        Assert.Equal(0, resumed.GetProperty("state").GetInt32());
        Assert.False(missing.GetProperty("success").GetBoolean());
        Assert.False(noPlayer.GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/v1/audio/library/{id}/stream")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.DeleteAsync($"/api/v1/audio/library/{id}")).StatusCode);
    }

    [Fact]
    public async Task Tiles_toggle_playlists_advance_when_an_item_ends_and_unknown_or_empty_targets_are_refused()
    {
        var id = (await UploadAsync(AudioTestSupport.WriteWav(Path.Combine(_dir, "short.wav"), 48000, 2, 0.5f, (440, 0.3)))).GetProperty("id").GetString();
        var page = (await PostAsync("/api/v1/audio/cartwall/pages", new
        {
            name = "Rules",
            buttons = new object[] { new { row = 0, column = 0, audioFileId = id, config = new { triggerMode = "LoopToggle" } }, new { row = 1, column = 1 } },
        })).GetProperty("id").GetString();
        var tiles = $"/api/v1/audio/cartwall/pages/{page}/tiles";

        var on = await Server.CommandAsync("audio.cartwall.trigger", new { pageId = page, row = 0, col = 0 });
        var looping = (await PlayersAsync()).Single(p => p.GetProperty("id").GetString() == on.GetProperty("data").GetProperty("player").GetProperty("id").GetString());
        var ignoredUp = await PostAsync($"{tiles}/0,0/up", new { });
        var off = await PostAsync($"{tiles}/0,0/down", new { });
        var sideways = await Server.CommandAsync("audio.cartwall.trigger", new { pageId = page, tile = "0,0", action = "sideways" });

        Assert.Equal(("played", true), (on.GetProperty("data").GetProperty("outcome").GetString(), looping.GetProperty("isLooping").GetBoolean()));
        Assert.Equal(("none", "stopped"), (ignoredUp.GetProperty("outcome").GetString(), off.GetProperty("outcome").GetString()));
        Assert.False(sideways.GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync($"{tiles}/1,1/down", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"{tiles}/3,3/down", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"/api/v1/audio/cartwall/pages/{Guid.NewGuid()}/tiles/0,0/down", null)).StatusCode);

        var playlist = (await PostAsync("/api/v1/audio/playlists", new { name = "Auto", items = new[] { new { audioFileId = id }, new { audioFileId = id } } })).GetProperty("id").GetString();
        var empty = (await PostAsync("/api/v1/audio/playlists", new { name = "Empty" })).GetProperty("id").GetString();
        await PostAsync($"/api/v1/audio/playlists/{playlist}/start", new { });
        Assert.True(await TestServer.WaitUntilAsync(async () => (await StateAsync(playlist!)) is { } s && s.GetProperty("index").GetInt32() == 1 && s.GetProperty("isPlaying").GetBoolean()));
        Assert.True(await TestServer.WaitUntilAsync(async () => !(await StateAsync(playlist!)).GetProperty("isPlaying").GetBoolean()));
        Assert.Equal(1, (await StateAsync(playlist!)).GetProperty("index").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync($"/api/v1/audio/playlists/{empty}/start", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync("/api/v1/audio/playlists/PL999/start", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"/api/v1/audio/playlists/{playlist}/items/{Guid.NewGuid()}/play", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"/api/v1/audio/sequences/{Guid.NewGuid()}/go", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PutAsJsonAsync("/api/v1/audio/mixers/no-such-output", new { masterVolume = 0.5 })).StatusCode);
        Assert.False((await Server.CommandAsync("audio.mixer.setMasterVolume", new { endpointId = "no-such-output", volume = 0.5 })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PutAsJsonAsync($"/api/v1/audio/spatial/outputs/{Guid.NewGuid()}", new { x = 0.5 })).StatusCode);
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
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(401, (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/sfx/no-such-endpoint/search?q=door")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/v1/sfx/{fs}/voices")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"/api/v1/sfx/{fs}/items/999/import", null)).StatusCode);
        // The item downloads, but its bytes are no audio the library can decode.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync($"/api/v1/sfx/{fs}/items/101/import", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync($"/api/v1/sfx/{el}/generate", new { prompt = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsJsonAsync($"/api/v1/sfx/{el}/speech", new { text = "Hello", voiceId = "nobody" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/sfx/cache/no-such-entry")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync("/api/v1/sfx/cache/no-such-entry/save", null)).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/network-speakers/discover", new { ip = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync("/api/network-speakers/sonos:RINCON_NONE/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync("/api/network-speakers/sonos:RINCON_NONE/sink", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/network-speakers/sonos:RINCON_NONE/stream.wav")).StatusCode);
    }

    private async Task<JsonElement> StateAsync(string playlist) =>
        await Http.GetFromJsonAsync<JsonElement>($"/api/v1/audio/playlists/{playlist}/state");

    private async Task<HttpStatusCode> UploadStatusAsync(string path)
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(await File.ReadAllBytesAsync(path)), "file", Path.GetFileName(path) } };
        using var response = await Http.PostAsync("/api/v1/audio/library", form);
        return response.StatusCode;
    }

    private async Task<JsonElement> UploadAsync(string path)
    {
        using var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(await File.ReadAllBytesAsync(path));
        content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(content, "file", Path.GetFileName(path));
        using var response = await Http.PostAsync("/api/v1/audio/library", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>())[0];
    }

    private async Task<JsonElement> PostAsync(string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    private async Task<List<JsonElement>> PlayersAsync() => (await Http.GetFromJsonAsync<List<JsonElement>>("/api/v1/audio/players"))!;

    private async Task<Dictionary<string, double>> LevelsAsync(string playerId) =>
        (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/audio/spatial/players/{playerId}")).GetProperty("levels")
        .EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDouble());

    /// <summary>Adds and opens an endpoint of <paramref name="providerType"/>; returns its id.</summary>
    private async Task<string> EndpointAsync(string providerType, object properties)
    {
        var id = providerType + "-" + Guid.NewGuid().ToString("N")[..8];
        await PostAsync("/api/v1/endpoints", new { id, providerType, name = providerType, autoStart = true, properties });
        return id;
    }
}
