/*
 * Unit tests run VoiceLlmEndpoint against the realtime voice server with no tools: NoTools offers
 * an empty list and fails every call. One test feeds 16 kHz PCM straight into a conversation. It
 * checks the session setup message and transcript, and that the 16 kHz reply plays locally as 48
 * kHz stereo at the same pitch and level. The other emits 44.1 kHz stereo through a capture
 * endpoint on an input route and checks that what reaches the socket is 16 kHz audio at the same
 * pitch. Both wait for the response_ended event on the AiEventBus before inspecting results, using
 * Tone, Pcm16 and Pitch to build and measure sine waves.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using TelreLia.Io;
using TelreLia.Io.Ai;
using TelreLia.Io.Ai.Voice;
using TelreLia.Io.Audio;

namespace TelreLia.Tests.Ai;

public class AiVoiceTests
{
    private sealed class NoTools : IToolCatalog, IToolInvoker
    {
        public Task<IReadOnlyList<ToolDefinition>> GetToolsAsync(ToolPolicy policy, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ToolDefinition>>([]);

        public Task<ToolResult> InvokeAsync(string toolName, string argumentsJson, ToolPolicy policy, string callerId, CancellationToken ct = default) =>
            Task.FromResult(ToolResult.Failure("no tools"));
    }

    /// <summary>A capture endpoint whose taps the test feeds directly.</summary>
    private sealed class TestCapture(int sampleRate, int channels) : EndpointBase("desk mic"), IAudioCaptureEndpoint
    {
        /// <summary>
        /// Guarded by locking the list itself, since taps can be added or removed while Emit runs.
        /// </summary>
        private readonly List<Action<float[], int>> _taps = new();
        public override EndpointKind Kind => EndpointKind.AudioInput;
        public override EndpointDirection Direction => EndpointDirection.Input;
        public override string ProviderType => "test-capture";
        public int SampleRate => sampleRate;
        public int Channels => channels;

        /// <summary>
        /// The returned handle removes this callback again when disposed.
        /// </summary>
        public IDisposable AddTap(Action<float[], int> onSamples)
        {
            lock (_taps) _taps.Add(onSamples);
            return new Tap(() => { lock (_taps) _taps.Remove(onSamples); });
        }

        public void Emit(float[] interleaved)
        {
            List<Action<float[], int>> taps;
            // Snapshots the taps under the lock and calls them outside it, so a tap that removes
            // itself cannot disturb the loop.
            lock (_taps) taps = _taps.ToList();
            // The count passed is the interleaved length, covering every channel's values.
            foreach (var tap in taps) tap(interleaved, interleaved.Length);
        }

        private sealed class Tap(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    private static VoiceLlmEndpoint CreateVoice(RealtimeVoiceStandIn socket, string provider, AudioEngine engine,
        IEndpointRegistry registry, IAiEventBus events, params string[] inputs)
    {
        var tools = new NoTools();
        // Uses the socket's URL and the given provider; the instructions text here is what the
        // first test finds in session.update.
        var options = new VoiceLlmEndpointOptions("voice-key", "voice-model", "Eve", "Stage manager on channel B", "",
            inputs, 120, 5, 30, 1, false, ToolPolicy.None, Provider: provider, RealtimeUrl: socket.Url);
        return new VoiceLlmEndpoint("voice", options, new AiSessionManager(), events, tools, tools, engine, registry,
            NullLogger<VoiceLlmEndpoint>.Instance);
    }

    private static Task WhenResponseEnds(AiEventBus events)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // the event.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each caller subscribes before the voice endpoint is created, so the event cannot fire
        // unseen.
        events.EventReceived += (_, e) => { if (e.EventId == "response_ended") ended.TrySetResult(); };
        return ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Returns rate × seconds samples, e.g. 16000 × 0.5 = 8000 samples of sine.
    /// </summary>
    private static double[] Tone(int rate, double hz, double seconds, double amplitude) =>
        Enumerable.Range(0, (int)(rate * seconds)).Select(i => amplitude * Math.Sin(2 * Math.PI * hz * i / rate)).ToArray();

    /// <summary>
    /// Two bytes per sample after scaling to 32767, so 8000 samples make 16000 bytes.
    /// </summary>
    private static byte[] Pcm16(IEnumerable<double> samples) =>
        samples.SelectMany(s => BitConverter.GetBytes((short)Math.Round(s * 32767))).ToArray();

    /// <summary>Rising zero crossings per second: the pitch of a pure tone.</summary>
    private static double Pitch(IReadOnlyList<float> samples, int rate)
    {
        var rising = 0;
        for (var i = 1; i < samples.Count; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0) rising++;
        // Example: 400 Hz over 24000 samples at 48000 gives about 200 rising crossings, and 200 ×
        // 48000 / 24000 = 400.
        return rising * (double)rate / samples.Count;
    }

    [Theory]
    [InlineData("grok")]
    [InlineData("openai")]
    public async Task A_conversation_sends_speech_up_and_plays_the_reply_locally(string provider)
    {
        await using var socket = await RealtimeVoiceStandIn.StartAsync();
        using var engine = new AudioEngine(NullLogger<AudioEngine>.Instance);
        var events = new AiEventBus();
        var ended = WhenResponseEnds(events);
        await using var voice = CreateVoice(socket, provider, engine, new EndpointRegistry(), events);
        await voice.OpenAsync();

        var conversation = voice.CreateConversation("desk", localOutput: true);
        var replyBytes = 0;
        conversation.ResponsePcm += pcm => Interlocked.Add(ref replyBytes, pcm.Length);
        // 0.5 s of tone followed by 4800 zero samples, which is 0.3 s of silence at 16 kHz.
        conversation.IngestPcm(Pcm16(Tone(16000, 400, 0.5, 0.25).Concat(new double[4800])));
        await ended;

        Assert.Equal($"/v1/realtime?model=voice-model | Bearer voice-key", Assert.Single(socket.Connections));
        var setup = socket.Received[0];
        Assert.Equal("session.update", setup["type"]!.GetValue<string>());
        var instructions = setup["session"]!["instructions"]!.GetValue<string>();
        Assert.Contains("Stage manager on channel B", instructions);
        Assert.Contains("## Voice", instructions);
        // The transcript line accepts 490 to 500 ms, close to the 500 ms tone.
        Assert.Matches(@"^agent: Heard (49\d|500) ms of speech\.$", Assert.Single(conversation.GetStatus().Transcript));

        // 0.5 s of 16 kHz reply becomes 0.5 s of 48 kHz stereo on the local output, at the same pitch.
        Assert.InRange(replyBytes, 15_800, 16_000);
        var player = Assert.Single(engine.GetActivePlayers(), p => p.IsStreaming);
        // Bytes / 2 gives samples, × 3 goes from 16 kHz to 48 kHz, and × 2 makes stereo, so 16000
        // bytes give 48000 floats.
        Assert.Equal(replyBytes / 2 * 3 * 2, player.StreamBufferedSamples);
        var played = new float[player.StreamBufferedSamples];
        Assert.Equal(played.Length, player.FillBuffer(played, 0, played.Length));
        // Even indexes of the interleaved buffer are the left channel.
        var left = played.Where((_, i) => i % 2 == 0).ToList();
        Assert.InRange(Pitch(left, 48000), 396, 404);
        // The peak near 0.25 matches the tone's amplitude, so the level is unchanged.
        Assert.InRange(left.Max(), 0.24f, 0.26f);

        await voice.ReleaseConversationAsync(conversation);
        // Releasing the conversation ends its session.
        Assert.False(conversation.SessionActive);
    }

    [Fact]
    public async Task An_input_route_feeds_the_capture_at_its_own_rate_to_the_session()
    {
        await using var socket = await RealtimeVoiceStandIn.StartAsync();
        using var engine = new AudioEngine(NullLogger<AudioEngine>.Instance);
        var registry = new EndpointRegistry();
        // A 44.1 kHz stereo capture, registered before the voice endpoint opens so the route can
        // attach.
        var capture = new TestCapture(44100, 2);
        await capture.OpenAsync();
        registry.AddEndpoint(capture);
        var events = new AiEventBus();
        var ended = WhenResponseEnds(events);
        await using var voice = CreateVoice(socket, "grok", engine, registry, events, capture.Id);
        await voice.OpenAsync();
        Assert.True(Assert.Single(voice.GetStatus().Routes).Attached);

        // 0.5 s of tone plus 13230 zero samples (0.3 s at 44.1 kHz), emitted 441 samples (10 ms)
        // at a time with the same value on both channels.
        var tone = Tone(44100, 441, 0.5, 0.25).Concat(new double[13230]).ToArray();
        for (var offset = 0; offset < tone.Length; offset += 441)
            capture.Emit(tone.Skip(offset).Take(441).SelectMany(s => new[] { (float)s, (float)s }).ToArray());
        await ended;

        // Decodes every appended base64 chunk back into 16-bit samples scaled to floats.
        var sent = socket.Received
            .Where(e => e["type"]!.GetValue<string>() == "input_audio_buffer.append")
            .SelectMany(e => Convert.FromBase64String(e["audio"]!.GetValue<string>()).Chunk(2))
            .Select(b => BitConverter.ToInt16(b) / 32768f)
            .ToList();
        // Drops the trailing silence by keeping samples up to the last one louder than 0.01.
        var speech = sent.Take(sent.FindLastIndex(s => Math.Abs(s) > 0.01f)).ToList();
        // About 8000 samples is 0.5 s at 16 kHz, so the 44.1 kHz capture was resampled before
        // sending; Pitch then checks the 441 Hz survived.
        Assert.InRange(speech.Count, 7_900, 8_100);
        Assert.InRange(Pitch(speech, 16000), 436, 446);
    }
}
