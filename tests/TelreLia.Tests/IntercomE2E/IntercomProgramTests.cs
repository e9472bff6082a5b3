/*
 * Runs the whole program and drives its intercom over HTTP, SignalR commands and LiveKit rooms.
 * IntercomServerFixture starts one TestServer with the livekit-server binary linked into its
 * intercom folder and a free LiveKit port saved in the intercom settings, then enables the
 * intercom by command. IntercomProgramTests share that server, so each test creates its own
 * channels, slots and sources. SendAsync sends a request, asserts the status and parses the body,
 * and JoinAsync connects a Room with the URL and token a join route returns.
 * IntercomRouteProgramTests start their own server and run in the sound device collection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.AspNetCore.SignalR.Client;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using TelreLia.Io.Intercom;
using TelreLia.Tests.Ai;
using TelreLia.Tests.Audio;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.IntercomE2E;

/// <summary>
/// Starts the program with its intercom on a free port. The program looks for livekit-server in its intercom
/// folder when TELRELIA_LIVEKIT_SERVER is unset, so the stand-in is linked there for this program alone
/// (nothing process-wide); where another test has set the variable, it names the same stand-in.
/// </summary>
public sealed class IntercomServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync before any test reads it.
    /// </summary>
    public TestServer Server { get; private set; } = null!;

    /// <summary>
    /// The caller's prepare step runs first on the data folder, then the intercom files are added.
    /// </summary>
    public static Task<TestServer> StartIntercomAsync(Action<string>? prepare = null) => TestServer.StartAsync(prepare: dataDir =>
    {
        prepare?.Invoke(dataDir);
        var standIn = Path.Combine(AppContext.BaseDirectory, "livekit-server");
        // Fails early with the full path when the binary is not in the test output folder.
        Assert.True(File.Exists(standIn), standIn + " is missing");
        // CreateDirectory yields the intercom folder, which receives a symbolic link, not a copy.
        File.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(dataDir, "intercom")).FullName,
            "livekit-server"), standIn);
        // The value from EnsureMigratedAndReady names the show whose root holds the settings
        // database.
        var manifest = new ShowManifestStore(new SystemDataDirectory(dataDir));
        // The using closes the repository before the lambda returns, so the database is released
        // before the program opens it.
        using var settings = new LiteDbRepository<IntercomSettings>(
            new ShowDataDirectory(manifest.GetShowRoot(manifest.EnsureMigratedAndReady())));
        // The lambda is synchronous, so the save is waited on; a free port keeps this LiveKit
        // server from colliding with others.
        settings.SaveAsync(new IntercomSettings { LiveKitPort = TestServer.FreeTcpPort() }).GetAwaiter().GetResult();
    });

    public async Task InitializeAsync()
    {
        Server = await StartIntercomAsync();
        // Enabling is a command whose answer carries a success flag; its full JSON is the failure
        // message.
        var enabled = await Server.CommandAsync("intercom.enable");
        Assert.True(enabled.GetProperty("success").GetBoolean(), enabled.ToString());
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class IntercomProgramTests(IntercomServerFixture fixture) : IClassFixture<IntercomServerFixture>
{
    private static readonly TimeSpan Within = TimeSpan.FromSeconds(10);
    private TestServer Server => fixture.Server;

    internal static async Task<JsonElement> SendAsync(TestServer server, HttpMethod method, string path, object? body,
        HttpStatusCode expected)
    {
        // A null body sends no content.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await server.Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The message names method, path, status and body, so a failed call shows the server's
        // reply.
        Assert.True(response.StatusCode == expected, $"{method} {path}: {(int)response.StatusCode} {text}");
        // An empty body, as with 204, gives a default element; Clone detaches the result from its
        // JsonDocument.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private Task<JsonElement> PostAsync(string path, object? body, HttpStatusCode expected = HttpStatusCode.OK)
        => SendAsync(Server, HttpMethod.Post, path, body, expected);

    /// <summary>
    /// Creating a channel must answer 201 with the new id.
    /// </summary>
    internal static async Task<string> CreateChannelAsync(TestServer server, string name)
        => (await SendAsync(server, HttpMethod.Post, "/api/v1/intercom/channels", new { name }, HttpStatusCode.Created))
            .GetProperty("id").GetString()!;

    /// <summary>Joins through the route and connects a room with the URL and token it hands out.</summary>
    internal static async Task<(Room Room, RoomAudio Audio, JsonElement Join)> JoinAsync(TestServer server, string path,
        object body)
    {
        // The join answer carries rtcUrl and rtcToken, which connect the room.
        var join = await SendAsync(server, HttpMethod.Post, path, body, HttpStatusCode.OK);
        var room = new Room();
        var audio = new RoomAudio(room);
        await room.ConnectAsync(join.GetProperty("rtcUrl").GetString()!, join.GetProperty("rtcToken").GetString()!,
            new RoomOptions { AutoSubscribe = true });
        return (room, audio, join);
    }

    /// <summary>
    /// Identities are sorted so comparisons do not depend on the server's order.
    /// </summary>
    private async Task<string[]> ParticipantsAsync(string channelId)
        => (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/intercom/channels/{channelId}/participants"))
            .EnumerateArray().Select(p => p.GetProperty("identity").GetString()!).Order().ToArray();

    private async Task<HubConnection> HubAsync(ConcurrentQueue<(string Type, string Id, JsonElement Data)> heard, params string[] types)
    {
        // The show hub carries the intercom events listened for here.
        var hub = new HubConnectionBuilder().WithUrl(Server.BaseUrl + "/hubs/show").Build();
        foreach (var type in types)
            hub.On<string, JsonElement>(type, (id, data) => heard.Enqueue((type, id, data)));
        await hub.StartAsync();
        return hub;
    }

    [Fact]
    public async Task A_channel_created_over_http_is_joined_with_route_tokens_and_a_participant_is_muted_and_kicked()
    {
        // One token bounds the tone publishes and is cancelled before teardown.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        // The status reports enabled once the enabled media server runs.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/intercom/status")).GetProperty("enabled").GetBoolean()));
        var channelId = await CreateChannelAsync(Server, "Stage");
        // Both join as guests by display name only.
        var (ana, anaHears, anaJoin) = await JoinAsync(Server, $"/api/v1/intercom/channels/{channelId}/join", new { displayName = "Ana" });
        var (ben, benHears, benJoin) = await JoinAsync(Server, $"/api/v1/intercom/channels/{channelId}/join", new { displayName = "Ben" });
        var anaId = anaJoin.GetProperty("identity").GetString()!;
        var benId = benJoin.GetProperty("identity").GetString()!;
        Assert.StartsWith("guest:", anaId);
        Assert.Equal("Ana", anaJoin.GetProperty("displayName").GetString());
        // Distinct tones, 440 and 660 Hz, let each listener tell who it hears.
        await RoomAudio.PublishToneAsync(ana, "mic", 440, cts.Token);
        await RoomAudio.PublishToneAsync(ben, "mic", 660, cts.Token);
        Assert.True(await benHears.HearsAsync(anaId, 440, Within));
        Assert.True(await anaHears.HearsAsync(benId, 660, Within));
        Assert.Equal(new[] { anaId, benId }.Order(), await ParticipantsAsync(channelId));
        // Each participant has one track of type 0, the audio type in the LiveKit protocol.
        Assert.All(await Server.Get<IntercomService>().GetParticipantsAsync(channelId), p => Assert.Equal(0, Assert.Single(p.Tracks!).Type));
        // Both guests count as active in the channel.
        Assert.Equal(2, (await Server.Get<IntercomService>().GetActiveChannelCountsAsync())[channelId]);

        var muted = await PostAsync($"/api/v1/intercom/channels/{channelId}/participants/{anaId}/mute", new { muted = true });
        Assert.True(muted.GetProperty("muted").GetBoolean());
        // No 440 Hz from Ana within 500 ms once muted.
        Assert.False(await benHears.HeardDuringAsync(anaId, 440, TimeSpan.FromMilliseconds(500)));
        var permission = (await Server.Get<IntercomService>().GetParticipantsAsync(channelId)).Single(p => p.Identity == anaId).Permission!;
        // Mute shows as a permission change: publish revoked, subscribe kept.
        Assert.Equal((false, true), (permission.CanPublish, permission.CanSubscribe));
        // A new track under another name is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RoomAudio.PublishToneAsync(ana, "mic-muted", 440, cts.Token));
        // Unmute goes by command, covering the command path beside the HTTP one.
        var unmuted = await Server.CommandAsync("intercom.mute", new { channelId, identity = anaId, muted = false });
        Assert.True(unmuted.GetProperty("success").GetBoolean(), unmuted.ToString());
        // A fresh track name and a new 550 Hz tone make sure only audio sent after the unmute can
        // pass.
        await RoomAudio.PublishToneAsync(ana, "mic-2", 550, cts.Token);
        Assert.True(await benHears.HearsAsync(anaId, 550, Within));

        var dropped = new TaskCompletionSource<DisconnectReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Attached before the kick so the reason is recorded.
        ana.Disconnected += (_, reason) => dropped.TrySetResult(reason);
        await PostAsync($"/api/v1/intercom/channels/{channelId}/participants/{anaId}/kick", null, HttpStatusCode.NoContent);
        Assert.Equal(DisconnectReason.ParticipantRemoved, await dropped.Task.WaitAsync(Within));
        Assert.Equal([benId], await ParticipantsAsync(channelId));
        // Kicking a participant who has left answers 404.
        await PostAsync($"/api/v1/intercom/channels/{channelId}/participants/{anaId}/kick", null, HttpStatusCode.NotFound);

        cts.Cancel();
        // Ana was removed by the kick, so only Ben leaves here.
        await ben.DisconnectAsync();
    }

    [Fact]
    public async Task The_roster_and_levels_reach_a_hub_client_and_a_dtmf_tone_fires_intercom_tone_for_a_script()
    {
        var heard = new ConcurrentQueue<(string Type, string Id, JsonElement Data)>();
        // Listening starts before the join, so the roster change it causes is caught.
        await using var hub = await HubAsync(heard, "intercomRosterChanged", "intercomLevelChanged");
        // The script answers only for tone events of the intercom instance and returns the symbol,
        // so its last run shows what fired.
        var script = await PostAsync("/api/v1/scripts", new
        {
            name = "Tone watcher",
            code = "function onPluginEvent(instance, event, payload)\n" +
                   "  if instance == 'intercom' and event == 'tone' then return payload.symbol end\n" +
                   "end",
        }, HttpStatusCode.Created);
        var channelId = await CreateChannelAsync(Server, "Comms");
        var join = await PostAsync($"/api/v1/intercom/channels/{channelId}/join", new { displayName = "Caller" });
        // The room name is the id that hub events carry.
        var room = join.GetProperty("roomName").GetString()!;
        var identity = join.GetProperty("identity").GetString()!;
        // The probe connects with the caller's join token and identity.
        await using var probe = await IntercomToneProbe.ConnectAsync(join.GetProperty("rtcUrl").GetString()!,
            join.GetProperty("rtcToken").GetString()!, identity);

        // Waits for a roster event for this room that lists the caller.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(heard.Any(h => h.Type == "intercomRosterChanged"
            && h.Id == room && h.Data.EnumerateArray().Any(p => p.GetProperty("identity").GetString() == identity)))));
        var lastRun = default(JsonElement);
        // Each poll plays the digit again and reads the last run, and the last response is kept
        // for the failure message.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            await probe.PlayTextAsync("5", 0.15f);
            using var response = await Server.Http.GetAsync($"/api/v1/scripts/{script.GetProperty("id").GetString()}/last-run");
            // Any status but 200 counts as not yet.
            if (response.StatusCode != HttpStatusCode.OK) return false;
            lastRun = await response.Content.ReadFromJsonAsync<JsonElement>();
            return lastRun.GetProperty("invocation").GetString() == "onPluginEvent(\"intercom\", \"tone\")";
        }, 20), lastRun.ToString());
        // The value is the symbol the script returned, here the digit 5.
        Assert.Equal("5", lastRun.GetProperty("value").GetString());
        // The playing caller must show a level above 0.1 in some level event for this room.
        Assert.Contains(heard, h => h.Type == "intercomLevelChanged" && h.Id == room
            && h.Data.GetProperty("identity").GetString() == identity && h.Data.GetProperty("level").GetDouble() > 0.1);
    }

    [Fact]
    public async Task An_llm_binding_joins_its_channel_as_a_participant_and_a_hidden_one_leaves()
    {
        await using var socket = await RealtimeVoiceStandIn.StartAsync();
        var heard = new ConcurrentQueue<(string Type, string Id, JsonElement Data)>();
        await using var hub = await HubAsync(heard, "intercomLlmParticipantStateChanged");
        // Eight random hex characters keep the id apart from other tests on the shared server.
        var voiceId = "voice-" + Guid.NewGuid().ToString("N")[..8];
        // A voice-llm endpoint with autoStart, whose realtimeUrl points at the local socket.
        await PostAsync("/api/v1/endpoints", new
        {
            id = voiceId, providerType = "voice-llm", name = "Eve", autoStart = true,
            properties = new Dictionary<string, string>
            {
                ["apiKey"] = "voice-key", ["model"] = "voice-model", ["provider"] = "openai", ["realtimeUrl"] = socket.Url,
            },
        });
        var channelId = await CreateChannelAsync(Server, "Desk");
        var binding = await PostAsync($"/api/v1/intercom/channels/{channelId}/llm-bindings",
            new { endpointId = voiceId, participantName = "Eve" });
        // The binding joins under "llm:" plus its id.
        var identity = "llm:" + binding.GetProperty("id").GetString();

        Assert.True(await TestServer.WaitUntilAsync(async () => (await ParticipantsAsync(channelId)).Contains(identity), 20));
        // Waits for a state event that reports the binding connected.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(heard.Any(h =>
            h.Data.GetProperty("identity").GetString() == identity && h.Data.GetProperty("state").GetString() == "connected"))));
        // Turning listening off by command must report success.
        var listen = await Server.CommandAsync("intercom.llm.listen",
            new { bindingId = binding.GetProperty("id").GetString(), action = LlmListenActions.Disable });
        Assert.True(listen.GetProperty("success").GetBoolean(), listen.ToString());

        // Hiding the binding must take its participant out of the channel.
        await SendAsync(Server, HttpMethod.Put, $"/api/v1/intercom/channels/{channelId}/llm-bindings/{binding.GetProperty("id").GetString()}",
            new { hidden = true }, HttpStatusCode.OK);
        Assert.True(await TestServer.WaitUntilAsync(async () => !(await ParticipantsAsync(channelId)).Contains(identity), 20));
    }

    [Fact]
    public async Task A_browser_occupies_a_remote_slot_and_is_kicked_and_the_recipe_and_mixes_are_kept_over_http()
    {
        // A new slot is vacant until a browser occupies it.
        var slot = await PostAsync("/api/v1/remote-browser-slots", new { name = "Guest 1" }, HttpStatusCode.Created);
        var slotId = slot.GetProperty("id").GetString()!;
        // Occupation goes through the /remote route, and the publish part of its answer has the
        // rtcUrl and rtcToken of the browser's room.
        var occupied = await PostAsync($"/remote/{slotId}/occupy", new { occupantId = "occ-1", displayName = "Ana" });
        var publish = occupied.GetProperty("publish");
        var browser = new Room();
        var dropped = new TaskCompletionSource<DisconnectReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Attached before the kick so the reason is recorded.
        browser.Disconnected += (_, reason) => dropped.TrySetResult(reason);
        await browser.ConnectAsync(publish.GetProperty("rtcUrl").GetString()!, publish.GetProperty("rtcToken").GetString()!);
        // The occupant's heartbeat answers 204 while it holds the slot.
        await SendAsync(Server, HttpMethod.Post, $"/api/v1/remote-browser-slots/{slotId}/heartbeat", new { occupantId = "occ-1" },
            HttpStatusCode.NoContent);

        // The kick answer shows the slot vacant, and the browser's room is removed.
        var kicked = await PostAsync($"/api/v1/remote-browser-slots/{slotId}/kick", null);
        Assert.Equal(DisconnectReason.ParticipantRemoved, await dropped.Task.WaitAsync(Within));
        Assert.Equal("vacant", kicked.GetProperty("status").GetString());
        // The kicked occupant may not occupy again, and its heartbeat finds no occupancy.
        await PostAsync($"/remote/{slotId}/occupy", new { occupantId = "occ-1", displayName = "Ana" }, HttpStatusCode.Forbidden);
        await PostAsync($"/api/v1/remote-browser-slots/{slotId}/heartbeat", new { occupantId = "occ-1" }, HttpStatusCode.NotFound);

        // The recipe is put and read back, checking both fields.
        await SendAsync(Server, HttpMethod.Put, "/api/v1/webrtc/recipe", new { autoNdi = false, audioIngestIds = new[] { "mic-a" } },
            HttpStatusCode.OK);
        var recipe = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/webrtc/recipe");
        Assert.False(recipe.GetProperty("autoNdi").GetBoolean());
        Assert.Equal("mic-a", recipe.GetProperty("audioIngestIds")[0].GetString());

        // The given id "desk" comes back as WebRtcMixIds.Custom("desk"), so later calls use the
        // returned id.
        var mix = await PostAsync("/api/v1/webrtc/mixes", new { id = "desk", name = "Desk" }, HttpStatusCode.Created);
        var mixId = mix.GetProperty("id").GetString()!;
        Assert.Equal(WebRtcMixIds.Custom("desk"), mixId);
        // The id is escaped to travel as one path segment.
        Assert.Equal("Desk", (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/webrtc/mixes/{Uri.EscapeDataString(mixId)}"))
            .GetProperty("name").GetString());
        // Creating a mix with an existing id is refused with 400.
        await PostAsync("/api/v1/webrtc/mixes", new { id = mixId, name = "Again" }, HttpStatusCode.BadRequest);
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/webrtc/mixes/{Uri.EscapeDataString(mixId)}", null, HttpStatusCode.NoContent);
    }

    [Fact]
    public async Task A_venue_invite_lets_a_named_guest_into_a_channel_that_refuses_anonymous_joins()
    {
        var channelId = await CreateChannelAsync(Server, "Crew");
        // requireAuth refuses anonymous joins, checked with 401 next.
        await SendAsync(Server, HttpMethod.Put, $"/api/v1/intercom/channels/{channelId}/security", new { requireAuth = true },
            HttpStatusCode.OK);
        await PostAsync($"/api/v1/intercom/channels/{channelId}/join", new { displayName = "Ana" }, HttpStatusCode.Unauthorized);
        // A name-mode invite, listed afterwards under its id.
        var invite = await PostAsync("/api/v1/intercom/invites", new { channelId, authMode = "name" }, HttpStatusCode.Created);
        var inviteId = invite.GetProperty("id").GetString()!;
        Assert.Contains((await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/intercom/invites")).EnumerateArray(),
            i => i.GetProperty("id").GetString() == inviteId);

        // A name-mode invite without displayName answers 400.
        await PostAsync($"/api/v1/intercom/invites/{inviteId}/join", new { }, HttpStatusCode.BadRequest);
        // With a name, the invite joins as a guest who appears among the participants.
        var (guest, _, join) = await JoinAsync(Server, $"/api/v1/intercom/invites/{inviteId}/join", new { displayName = "Ana" });
        var identity = join.GetProperty("identity").GetString()!;
        Assert.StartsWith("guest:", identity);
        Assert.Contains(identity, await ParticipantsAsync(channelId));
        await guest.DisconnectAsync();

        // After a switch to password mode, the name alone is refused.
        await SendAsync(Server, HttpMethod.Put, $"/api/v1/intercom/invites/{inviteId}", new { authMode = "password" }, HttpStatusCode.OK);
        await PostAsync($"/api/v1/intercom/invites/{inviteId}/join", new { displayName = "Ana" }, HttpStatusCode.BadRequest);
        // An invite for an unknown channel is bad input, 400, not 404.
        await PostAsync("/api/v1/intercom/invites", new { channelId = "nope", authMode = "name" }, HttpStatusCode.BadRequest);
        await PostAsync("/api/v1/intercom/invites/nope/join", new { displayName = "Ana" }, HttpStatusCode.NotFound);
        // Deleting answers 204 the first time and 404 the second.
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/intercom/invites/{inviteId}", null, HttpStatusCode.NoContent);
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/intercom/invites/{inviteId}", null, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Unknown_channels_participants_routes_and_bindings_answer_404_and_rejected_input_400()
    {
        var channelId = await CreateChannelAsync(Server, "Errors");
        await PostAsync("/api/v1/intercom/channels/nope/join", new { displayName = "Ana" }, HttpStatusCode.NotFound);
        // Muting in an unknown channel answers 404.
        await PostAsync("/api/v1/intercom/channels/nope/participants/guest:x/mute", new { muted = true }, HttpStatusCode.NotFound);
        // Kicking an absent participant answers 404, and the error names the identity.
        var missing = await PostAsync($"/api/v1/intercom/channels/{channelId}/participants/guest:x/kick", null, HttpStatusCode.NotFound);
        Assert.Contains("guest:x", missing.GetProperty("error").GetString());
        // An unknown direction and an unknown channel in a route body are both bad input, 400.
        await PostAsync("/api/v1/intercom/routes", new { channelId, direction = "sideways", ioId = "mic" }, HttpStatusCode.BadRequest);
        await PostAsync("/api/v1/intercom/routes", new { channelId = "nope", direction = "in", ioId = "mic" }, HttpStatusCode.BadRequest);
        await SendAsync(Server, HttpMethod.Put, "/api/v1/intercom/routes/nope", new { enabled = false }, HttpStatusCode.NotFound);
        // A binding without endpointId is 400; an unknown channel in the path is 404.
        await PostAsync($"/api/v1/intercom/channels/{channelId}/llm-bindings", new { participantName = "Eve" }, HttpStatusCode.BadRequest);
        await PostAsync("/api/v1/intercom/channels/nope/llm-bindings", new { endpointId = "voice" }, HttpStatusCode.NotFound);

        // Commands report failure as a success flag of false for an unknown route, absent
        // participant or unknown binding.
        Assert.False((await Server.CommandAsync("intercom.route.set", new { routeId = "nope", enabled = true })).GetProperty("success").GetBoolean());
        Assert.False((await Server.CommandAsync("intercom.kick", new { channelId, identity = "guest:x" })).GetProperty("success").GetBoolean());
        Assert.False((await Server.CommandAsync("intercom.llm.listen", new { bindingId = "nope", action = "enable" })).GetProperty("success").GetBoolean());

        // After a delete the channel reads as 404.
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/intercom/channels/{channelId}", null, HttpStatusCode.NoContent);
        await SendAsync(Server, HttpMethod.Get, $"/api/v1/intercom/channels/{channelId}", null, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_contribute_session_added_as_a_source_member_is_heard_in_the_channel_until_it_is_removed()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        // A contribute session; the phone room joins with its token and sends 660 Hz.
        var session = await PostAsync("/api/v1/webrtc/contribute/sessions", new { displayName = "Cam 3", autoNdi = false });
        var phone = new Room();
        await phone.ConnectAsync(session.GetProperty("rtcUrl").GetString()!, session.GetProperty("rtcToken").GetString()!);
        await RoomAudio.PublishToneAsync(phone, "mic", 660, cts.Token);
        var channelId = await CreateChannelAsync(Server, "Cams");
        // Adding the session as a source member puts a bridge participant into the channel, named
        // "bridge-src-" plus the member id.
        var member = await PostAsync($"/api/v1/intercom/channels/{channelId}/source-members",
            new { sourceId = session.GetProperty("sessionId").GetString() });
        var (desk, deskHears, _) = await JoinAsync(Server, $"/api/v1/intercom/channels/{channelId}/join", new { displayName = "Desk" });
        var bridge = "bridge-src-" + member.GetProperty("id").GetString();

        // A longer wait, as the bridge must connect before its audio arrives.
        Assert.True(await deskHears.HearsAsync(bridge, 660, TimeSpan.FromSeconds(20)));
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/intercom/channels/{channelId}/source-members/{member.GetProperty("id").GetString()}",
            null, HttpStatusCode.NoContent);
        // After the delete the bridge leaves the participants and no more 660 Hz is heard.
        Assert.True(await TestServer.WaitUntilAsync(async () => !(await ParticipantsAsync(channelId)).Contains(bridge)));
        Assert.False(await deskHears.HeardDuringAsync(bridge, 660, TimeSpan.FromMilliseconds(500)));

        cts.Cancel();
        // now=true is passed when ending the session.
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/webrtc/contribute/sessions/{session.GetProperty("sessionId").GetString()}?now=true",
            null, HttpStatusCode.NoContent);
        await phone.DisconnectAsync();
        await desk.DisconnectAsync();
    }

    [Fact]
    public async Task A_dtmf_test_source_started_over_http_is_listed_live_and_heard_as_return_audio_until_stopped()
    {
        // An audio test source named 5 is live at once.
        var source = await PostAsync("/api/v1/webrtc/test-sources", new { kind = "audio", name = "5" });
        var sourceId = source.GetProperty("id").GetString()!;
        var identity = source.GetProperty("identity").GetString()!;
        Assert.True(source.GetProperty("live").GetBoolean());
        // It is listed among the sources as a live generator.
        Assert.Contains((await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/webrtc/sources")).EnumerateArray(), s =>
            s.GetProperty("id").GetString() == sourceId && s.GetProperty("kind").GetString() == "generator"
            && s.GetProperty("live").GetBoolean());
        // returnAudioSourceId gives the session return audio from the test source's room, whose
        // name must match.
        var session = await PostAsync("/api/v1/webrtc/contribute/sessions",
            new { displayName = "Cam 4", autoNdi = false, returnAudioSourceId = sourceId });
        var returnAudio = session.GetProperty("returnAudio");
        Assert.Equal(source.GetProperty("roomName").GetString(), returnAudio.GetProperty("roomName").GetString());
        var listener = new Room();
        var hears = new RoomAudio(listener);
        await listener.ConnectAsync(returnAudio.GetProperty("rtcUrl").GetString()!, returnAudio.GetProperty("rtcToken").GetString()!,
            new RoomOptions { AutoSubscribe = true });

        // DTMF "5" is 770 Hz with 1336 Hz.
        Assert.True(await hears.HearsAsync(identity, 770, Within));
        // Both frequencies must be heard from the source identity.
        Assert.True(await hears.HearsAsync(identity, 1336, Within));
        // Once deleted, the source is no longer listed and its 770 Hz stops.
        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/webrtc/test-sources/{sourceId}", null, HttpStatusCode.NoContent);
        Assert.DoesNotContain((await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/webrtc/sources")).EnumerateArray(),
            s => s.GetProperty("id").GetString() == sourceId);
        Assert.False(await hears.HeardDuringAsync(identity, 770, TimeSpan.FromMilliseconds(500)));

        await SendAsync(Server, HttpMethod.Delete, $"/api/v1/webrtc/contribute/sessions/{session.GetProperty("sessionId").GetString()}?now=true",
            null, HttpStatusCode.NoContent);
        await listener.DisconnectAsync();
    }

    [Fact]
    public async Task A_slot_event_binding_presses_its_deck_button_and_runs_its_script_when_a_browser_occupies_the_slot()
    {
        // The script returns the slot name and event from its arguments, read back from its last
        // run.
        var script = await PostAsync("/api/v1/scripts", new { name = "Slot watcher", code = "return args.slotName .. ':' .. args.event" },
            HttpStatusCode.Created);
        var scriptId = script.GetProperty("id").GetString()!;
        // Control go on page main navigates to page live when pressed down.
        var deck = await PostAsync("/api/v1/decks", new
        {
            name = "Slot deck",
            pages = new object[]
            {
                new
                {
                    id = "main", order = 0, controls = new[]
                    {
                        new
                        {
                            id = "go", row = 0, col = 0,
                            events = new Dictionary<string, object[]>
                            {
                                ["down"] = [new { kind = "navigate", navigateKind = "page", targetPageId = "live" }],
                            },
                        },
                    },
                },
                new { id = "live", order = 1 },
            },
        }, HttpStatusCode.Created);
        var deckId = deck.GetProperty("id").GetString()!;
        // On clientConnected the slot presses button go of the deck and runs the script.
        var slot = await PostAsync("/api/v1/remote-browser-slots", new
        {
            name = "Guest 2",
            eventBindings = new object[]
            {
                new { @event = "clientConnected", targetKind = "actionButton", targetId = "go", deckId },
                new { @event = "clientConnected", targetKind = "script", targetId = scriptId },
            },
        }, HttpStatusCode.Created);
        var slotId = slot.GetProperty("id").GetString()!;
        // Both bindings are stored with the slot.
        Assert.Equal(2, slot.GetProperty("eventBindings").GetArrayLength());

        // Occupying the slot raises clientConnected.
        await PostAsync($"/remote/{slotId}/occupy", new { occupantId = "occ-2", displayName = "Ben" });
        var lastRun = default(JsonElement);
        // Waits for the script to have a last run.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            using var response = await Server.Http.GetAsync($"/api/v1/scripts/{scriptId}/last-run");
            if (response.StatusCode != HttpStatusCode.OK) return false;
            lastRun = await response.Content.ReadFromJsonAsync<JsonElement>();
            return true;
        }));
        Assert.Equal("Guest 2:clientConnected", lastRun.GetProperty("value").GetString());
        // The slot's surface id is "remote-browser:" plus its id; its current page turning live
        // shows the button was pressed.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/decks/{deckId}/surfaces")).EnumerateArray().Any(s =>
                s.GetProperty("surfaceId").GetString() == "remote-browser:" + slotId
                && s.GetProperty("current").GetProperty("pageId").GetString() == "live")));
        // The kick leaves the slot vacant on the shared server.
        await PostAsync($"/api/v1/remote-browser-slots/{slotId}/kick", null);
    }
}

/// <summary>Plays through the stand-in sound device, so it runs with the other device users, one at a time.</summary>
[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class IntercomRouteProgramTests
{
    [Fact]
    public async Task An_out_route_plays_a_channel_on_the_device_and_an_in_route_bridges_the_device_capture_into_another_channel()
    {
        // This test starts its own server, disposed at the end.
        await using var server = await IntercomServerFixture.StartIntercomAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Creates an auto-started endpoint on the duplex device with the given channel count.
        async Task EndpointAsync(string id, string providerType, int channels) => await IntercomProgramTests.SendAsync(server,
            HttpMethod.Post, "/api/v1/endpoints", new
            {
                id, providerType, name = id, autoStart = true,
                properties = new Dictionary<string, string> { ["deviceName"] = "Loopback Duplex", ["channels"] = channels.ToString() },
            }, HttpStatusCode.OK);
        // Output and input use the same duplex device, so the test expects audio played on
        // speakers to come back through mic.
        await EndpointAsync("speakers", "local-audio", 2);
        await EndpointAsync("mic", "local-audio-input", 2);
        var program = await IntercomProgramTests.CreateChannelAsync(server, "Program");
        var booth = await IntercomProgramTests.CreateChannelAsync(server, "Booth");
        async Task<string> RouteAsync(string channelId, string direction, string ioId) => (await IntercomProgramTests.SendAsync(server,
            HttpMethod.Post, "/api/v1/intercom/routes", new { channelId, direction, ioId }, HttpStatusCode.Created))
            .GetProperty("id").GetString()!;
        // The out route plays Program on speakers; the in route bridges mic into Booth.
        await RouteAsync(program, "out", "speakers");
        var inRoute = await RouteAsync(booth, "in", "mic");

        var (talent, _, _) = await IntercomProgramTests.JoinAsync(server, $"/api/v1/intercom/channels/{program}/join",
            new { displayName = "Talent" });
        var (listener, hears, _) = await IntercomProgramTests.JoinAsync(server, $"/api/v1/intercom/channels/{booth}/join",
            new { displayName = "Booth" });
        await RoomAudio.PublishToneAsync(talent, "mic", 700, cts.Token);

        // The Program tone reaches Booth from the participant "route:" plus the in route id, by
        // way of the device.
        Assert.True(await hears.HearsAsync("route:" + inRoute, 700, TimeSpan.FromSeconds(20)));
        // Turning the route off by command must succeed and read back as disabled.
        var off = await server.CommandAsync("intercom.route.set", new { routeId = inRoute, enabled = false });
        Assert.True(off.GetProperty("success").GetBoolean(), off.ToString());
        Assert.False((await IntercomProgramTests.SendAsync(server, HttpMethod.Get, $"/api/v1/intercom/routes/{inRoute}", null,
            HttpStatusCode.OK)).GetProperty("enabled").GetBoolean());

        // Cancel the token, then leave both rooms.
        cts.Cancel();
        await talent.DisconnectAsync();
        await listener.DisconnectAsync();
    }
}
