/*
 * Checks end to end that a person joining an assistant room through AssistantRoomService is heard
 * by a voice LLM endpoint and hears its answer. The rig runs a LiveKit server,
 * RealtimeVoiceStandIn serves the realtime socket the endpoint connects to, and NoTools gives the
 * endpoint an empty tool list. The test connects a Room, waits for the assistant's track, plays a
 * 400 Hz tone, expects 400 Hz back from the assistant, then stops the service and expects no
 * active rooms.
 */
using LiveKit.Rtc;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Ai;
using TelreLia.Io.Ai;
using TelreLia.Io.Audio;
using TelreLia.Io.Intercom;
using TelreLia.Tests.Ai;

namespace TelreLia.Tests.IntercomE2E;

public sealed class AssistantRoomE2ETests
{
    /// <summary>
    /// Serves as both catalog and invoker: it lists no tools and fails any call.
    /// </summary>
    private sealed class NoTools : IToolCatalog, IToolInvoker
    {
        public Task<IReadOnlyList<ToolDefinition>> GetToolsAsync(ToolPolicy policy, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ToolDefinition>>([]);

        public Task<ToolResult> InvokeAsync(string toolName, string argumentsJson, ToolPolicy policy, string callerId, CancellationToken ct = default) =>
            Task.FromResult(ToolResult.Failure("no tools"));
    }

    [Fact]
    public async Task A_requester_in_an_assistant_room_hears_the_voice_model_answer_what_it_said()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        // One 30-second token bounds every wait and is cancelled before teardown.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var socket = await RealtimeVoiceStandIn.StartAsync();
        using var engine = new AudioEngine(NullLogger<AudioEngine>.Instance);
        var tools = new NoTools();
        var options = new VoiceLlmEndpointOptions("voice-key", "voice-model", "Eve", "Show assistant", "", [], 120, 5, 30, 1,
            false, ToolPolicy.None, Provider: "openai", RealtimeUrl: socket.Url);
        await using var voice = new VoiceLlmEndpoint("Assistant", options, new AiSessionManager(), new AiEventBus(), tools, tools,
            engine, rig.Registry, NullLogger<VoiceLlmEndpoint>.Instance);
        await voice.OpenAsync(cts.Token);
        // The endpoint goes into the rig's registry, which AssistantRoomService is given as well.
        rig.Registry.AddEndpoint(voice);
        var assistant = new AssistantRoomService(rig.Intercom, rig.Tokens, rig.RoomService, rig.Registry,
            NullLogger<AssistantRoomService>.Instance);
        await assistant.StartAsync(cts.Token);

        // Join answers a tuple whose status is 200 on success, with the error text used as the
        // failure message.
        var (join, error, status) = assistant.Join(voice.Id, "ana", null, null, "127.0.0.1");
        Assert.True(status == 200, error);
        Assert.Equal("user:ana", join!.Identity);
        Assert.Contains(join.RoomName, assistant.ActiveRooms);
        var human = new Room();
        var hears = new RoomAudio(human);
        var llm = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before connecting, so a track subscribed while connecting is not missed.
        human.TrackSubscribed += (_, e) => { if (e.Participant?.Identity == "llm:assistant:" + voice.Id) llm.TrySetResult(); };
        await human.ConnectAsync(join.RtcUrl, join.RtcToken, new RoomOptions(), cts.Token);
        await llm.Task.WaitAsync(cts.Token);

        await RoomAudio.PublishToneAsync(human, "mic", 400, cts.Token, burstSeconds: 0.5);

        Assert.True(await hears.HearsAsync("llm:assistant:" + voice.Id, 400, TimeSpan.FromSeconds(10)));
        // The first socket connection recorded its path with the model and its bearer key.
        Assert.Equal("/v1/realtime?model=voice-model | Bearer voice-key", socket.Connections[0]);

        // Cancel first, then leave the room, then stop the service, after which no room may
        // remain.
        cts.Cancel();
        await human.DisconnectAsync();
        await assistant.StopAsync(CancellationToken.None);
        Assert.Empty(assistant.ActiveRooms);
    }
}
