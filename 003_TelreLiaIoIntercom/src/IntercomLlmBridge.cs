/*
 * Connects a LiveKit room to a voice LLM conversation in both directions. RunAsync creates the
 * conversation and joins the room. It publishes a 48 kHz mono track and starts one ingest task per
 * subscribed remote audio track, which feeds PCM into the conversation while the gate allows it.
 * Response PCM is buffered in a bounded channel and drained by PublishResponsesAsync, which writes
 * three output samples per input sample, applies clamped gain and paces 10 ms frames against a
 * stopwatch. Agent state and transcripts go out as JSON on the data channel. One linked token ties
 * every task to the run, and the finally block tears everything down.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using TelreLia.Io.Ai;
using TelreLia.Io.Ai.Voice;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Joins a LiveKit room and publishes an "llm-&lt;bindingId&gt;" audio track. Remote audio drives
/// the binding's realtime conversation; its response audio streams back into the room.
/// </summary>
public sealed class IntercomLlmBridge
{
    private const int PublishSampleRate = 48000;
    private const int IngestSampleRate = VoiceAgentConstants.SampleRate;
    private const int FrameMs = 10;
    /// <summary>
    /// 48000 / 1000 * 10 gives 480 samples per frame, so each published frame is 960 bytes of
    /// 16-bit mono PCM.
    /// </summary>
    private const int FrameSamples = PublishSampleRate / 1000 * FrameMs;

    /// <summary>Data-channel topic carrying agent_state / transcript JSON events.</summary>
    public const string AgentDataTopic = "bps.agent";

    private readonly ILogger _logger;

    public IntercomLlmBridge(ILogger logger) { _logger = logger; }

    /// <summary>
    /// Returns only when cancelled or when PublishResponsesAsync throws after the endpoint closes,
    /// so the caller awaits this for the whole session.
    /// </summary>
    public async Task RunAsync(string rtcUrl, string token, string bindingId,
        VoiceLlmEndpoint voice, bool outputToChannelOnly,
        Func<bool> gateOpen, Action? onConnected, CancellationToken ct,
        string? conversationLabel = null, Action<VoiceConversation>? onConversation = null,
        InterruptionConfig? interruption = null, double responseGain = 1.0)
    {
        var room = new Room();
        using var source = new AudioSource(PublishSampleRate, 1, queueSizeMs: 1000);
        var track = LocalAudioTrack.Create("llm-" + bindingId, source);

        // Response audio flows through a queue so a slow capture can't stall the LLM.
        var responseQueue = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

        // Cancelling this stops the ingest tasks and the publisher, either because the caller
        // cancelled or because the finally block ran.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The label defaults to "intercom:" plus the binding id, and localOutput is switched off
        // when output should go only to the channel.
        var conversation = voice.CreateConversation(conversationLabel ?? "intercom:" + bindingId,
            localOutput: !outputToChannelOnly, interruption: interruption);
        onConversation?.Invoke(conversation);

        // This is registered before ConnectAsync, so tracks that are auto-subscribed while the
        // connection is being set up are not missed.
        room.TrackSubscribed += (_, e) =>
        {
            if (e.Track is not RemoteAudioTrack audioTrack) return;   // only audio tracks are ingested
            var identity = e.Participant?.Identity ?? "?";
            if (identity.StartsWith("llm:", StringComparison.Ordinal))
                return;   // never ingest an agent's own audio
            // Fire-and-forget with one task per subscribed track; IngestRemoteAsync logs and
            // swallows its own failures.
            _ = Task.Run(() => IngestRemoteAsync(voice, conversation, audioTrack, identity, gateOpen, linkedCts.Token), linkedCts.Token);
        };

        // On a full DropOldest channel, TryWrite evicts the oldest chunk instead of blocking the
        // thread that raises the event.
        void OnResponse(byte[] pcm) => responseQueue.Writer.TryWrite(pcm);
        // Discards response chunks still in the queue, but audio already captured into the source
        // or sitting in a partly filled frame still plays.
        void OnFlush() { while (responseQueue.Reader.TryRead(out _)) { } }
        conversation.ResponsePcm     += OnResponse;
        conversation.ResponseFlushed += OnFlush;

        // Agent-state / transcript events go out over the data channel so listeners can
        // follow them without polling. Best-effort only.
        void PublishAgentData(object payload)
        {
            var local = room.LocalParticipant;
            if (local is null) return;
            try
            {
                var json = JsonSerializer.Serialize(payload);
                // The publish task is not awaited, so sending does not hold up the conversation
                // event that triggered it.
                _ = local.PublishDataAsync(Encoding.UTF8.GetBytes(json), new DataPublishOptions
                {
                    Topic = AgentDataTopic,
                    Reliable = true,
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "LLM bridge {BindingId}: failed to publish agent data", bindingId);
            }
        }
        // Sends a payload such as {"type":"agent_state","state":"<lowercased enum name>"}.
        void OnActivity(AgentActivity state) => PublishAgentData(new { type = "agent_state", state = state.ToString().ToLowerInvariant() });
        void OnTranscript(string speaker, string text) => PublishAgentData(new { type = "transcript", speaker, text });
        conversation.ActivityChanged     += OnActivity;
        conversation.TranscriptCommitted += OnTranscript;

        try
        {
            _logger.LogInformation("LLM bridge connecting: endpoint '{Endpoint}' → binding {BindingId}", voice.Name, bindingId);

            await room.ConnectAsync(rtcUrl, token, new RoomOptions { AutoSubscribe = true });

            // If there is no local participant, nothing is published but the session still runs.
            if (room.LocalParticipant is { } me)
                await me.PublishTrackAsync(track);

            onConnected?.Invoke();
            _logger.LogInformation("LLM bridge for binding {BindingId} publishing track", bindingId);

            // Push the current state now that the room is connected.
            OnActivity(conversation.Activity);

            await PublishResponsesAsync(source, responseQueue.Reader, voice, responseGain, linkedCts.Token);
        }
        finally
        {
            // Cancelling first stops the ingest tasks from calling IngestPcm on a conversation
            // that is about to be released.
            linkedCts.Cancel();
            conversation.ResponsePcm     -= OnResponse;
            conversation.ResponseFlushed -= OnFlush;
            conversation.ActivityChanged     -= OnActivity;
            conversation.TranscriptCommitted -= OnTranscript;
            await voice.ReleaseConversationAsync(conversation);
            // Disconnect errors are swallowed so that any exception from the try block is the one
            // that propagates.
            try { await room.DisconnectAsync(); } catch { }
        }
    }

    private async Task IngestRemoteAsync(VoiceLlmEndpoint voice, VoiceConversation conversation,
        RemoteAudioTrack track, string identity, Func<bool> gateOpen, CancellationToken ct)
    {
        try
        {
            // Requests mono frames at the ingest rate from the remote track.
            using var stream = new AudioStream(track, (uint)IngestSampleRate, numChannels: 1);
            await foreach (var frame in stream.WithCancellation(ct))
            {
                // If the endpoint closes, only this track's loop ends. A closed gate drops frames
                // but keeps reading, so the stream does not back up.
                if (!voice.IsOpen) return;
                if (!gateOpen()) continue;
                var bytes = frame.Frame.DataBytes;
                if (bytes.Length >= 2)
                {
                    // Trims an odd trailing byte (321 bytes becomes 320, or 160 samples) and gives
                    // the conversation its own copy of the frame data.
                    var aligned = new byte[bytes.Length - (bytes.Length % 2)];
                    Array.Copy(bytes, aligned, aligned.Length);
                    conversation.IngestPcm(aligned);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogDebug(ex, "LLM bridge ingest stream from {Identity} ended", identity); }
    }

    // =========================================================================
    // Response → LiveKit audio (upsample ×3 to 48 kHz, pace into 10 ms frames)
    // =========================================================================

    private static async Task PublishResponsesAsync(AudioSource source,
        ChannelReader<byte[]> reader, VoiceLlmEndpoint voice, double responseGain, CancellationToken ct)
    {
        // For example, 10 becomes 4.0 and 0 becomes 0.1.
        double gain = ClampResponseGain(responseGain);
        // Pace on a real clock: the send clock advances by 10 ms per frame regardless of how
        // long each await takes, which keeps the long-run rate exact; the clock is reset
        // whenever the response stream goes quiet.
        var frameBytes = new byte[FrameSamples * 2];
        int filled = 0;
        long framesSent = 0;
        var clock = Stopwatch.StartNew();

        while (!ct.IsCancellationRequested)
        {
            byte[] chunk;
            try
            {
                // The one-second read timeout wakes the loop during silence, so it can notice a
                // closed endpoint and reset the pacing.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(TimeSpan.FromSeconds(1));
                chunk = await reader.ReadAsync(readCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                if (!voice.IsOpen)
                    throw new InvalidOperationException("Voice LLM endpoint '" + voice.Name + "' closed");
                // Restarting the clock stops the next burst from being sent all at once to catch
                // up with the idle time.
                framesSent = 0;
                clock.Restart();
                continue;
            }

            // Reads the data as little-endian 16-bit samples, and an odd trailing byte is ignored.
            int inSamples = chunk.Length / 2;
            for (int i = 0; i < inSamples; i++)
            {
                short s0 = (short)(chunk[i * 2] | (chunk[i * 2 + 1] << 8));
                // The last sample interpolates toward itself, so its three outputs are equal, and
                // nothing is carried over from the previous chunk.
                int next = Math.Min(i + 1, inSamples - 1);
                short s1 = (short)(chunk[next * 2] | (chunk[next * 2 + 1] << 8));
                for (int k = 0; k < 3; k++)   // 3 output samples per input sample, linearly interpolated
                {
                    // With s0 = 0 and s1 = 300, k = 0, 1, 2 gives 0, 100 and 200, and integer
                    // division truncates toward zero.
                    short v = ApplyGain(s0 + ((s1 - s0) * k) / 3, gain);
                    frameBytes[filled++] = (byte)(v & 0xFF);
                    frameBytes[filled++] = (byte)((v >> 8) & 0xFF);
                    if (filled == frameBytes.Length)
                    {
                        // The same buffer is refilled after this await, which relies on the
                        // capture being finished with it by then.
                        await source.CaptureFrameAsync(new AudioFrame(frameBytes, PublishSampleRate, 1, FrameSamples));
                        filled = 0;

                        framesSent++;
                        // Example: after 50 frames the target is 500 ms, so at 480 ms elapsed the
                        // lead is 20 ms and the loop waits that long. A lead of 2 ms or less, or
                        // running behind, means no wait.
                        var lead = TimeSpan.FromMilliseconds(framesSent * FrameMs) - clock.Elapsed;
                        if (lead > TimeSpan.FromMilliseconds(2))
                            await Task.Delay(lead, ct);
                    }
                }
            }
        }
    }

    /// <summary>Converting to short truncates, so an amplified sample would wrap instead
    /// of clamping and turn a loud response into noise — always clamp explicitly.</summary>
    public static short ApplyGain(int sample, double gain)
    {
        // Interpolating between two shorts already keeps the value within range, so unity gain can
        // skip clamping.
        if (gain == 1.0) return (short)sample;
        // For example, 20000 * 2.0 = 40000 clamps to 32767, and the cast then truncates any
        // fraction toward zero.
        return (short)Math.Clamp(sample * gain, short.MinValue, short.MaxValue);
    }

    public static double ClampResponseGain(double gain) => Math.Clamp(gain, 0.1, 4.0);
}
