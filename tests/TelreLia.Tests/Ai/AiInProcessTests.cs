/*
 * Checks two in-process parts that need no server. One is the conversation store, whose lookups
 * ignore case and which keeps a capped window of messages for each conversation. The other is the
 * session supervisor, which turns per-frame speech flags and timestamps into voice session
 * commands.
 */
using System.Text.Json.Nodes;
using TelreLia.Io.Ai;
using TelreLia.Io.Ai.Voice;

namespace TelreLia.Tests.Ai;

public class AiInProcessTests
{
    private static JsonObject User(string text) => new() { ["role"] = "user", ["content"] = text };

    [Fact]
    public void Conversation_store_keeps_a_rolling_window_per_conversation()
    {
        // Each conversation keeps at most four messages. A prompt and its answer count as two, so
        // the third append to desk drops the first pair.
        var store = new LlmConversationStore(maxMessages: 4);
        store.Append("Desk", User("first question"), "first answer");
        store.Append("desk", User("second question"), "second answer");
        store.Append("desk", new JsonObject
        {
            ["role"] = "user",
            ["content"] = new JsonArray(
                new JsonObject { ["type"] = "text", ["text"] = "look at this" },
                new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:x" } }),
        }, "a stage plot");
        // An empty answer leaves this conversation's summary with no preview.
        store.Append("foh", User("levels?"), "");

        var history = store.GetHistory("DESK");
        Assert.Equal(4, history.Count);
        Assert.Equal("second question", history[0]["content"]!.GetValue<string>());
        // Multi-part content stays a JSON array in history, while the detail view shows its text
        // part.
        Assert.IsType<JsonArray>(history[2]["content"]);

        var desk = store.Get("desk")!;
        // The title follows the oldest message still kept, which is now the second question.
        Assert.Equal("second question", desk.Title);
        Assert.Equal("look at this", desk.Messages[2].Text);
        var summaries = store.List().ToDictionary(s => s.Id);
        // The summary keeps the id as first written, "Desk", and previews the latest answer.
        Assert.Equal("a stage plot", summaries["Desk"].Preview);
        Assert.Null(summaries["foh"].Preview);

        Assert.True(store.Remove("DESK"));
        Assert.Empty(store.GetHistory("desk"));
        // Clear returns how many conversations it removed; only foh is left.
        Assert.Equal(1, store.Clear());
    }

    [Fact]
    public void Supervisor_opens_on_sustained_speech_then_warms_and_closes_on_silence()
    {
        var supervisor = new SessionSupervisor(new SupervisorConfig
        {
            SpeechOnsetMinFrames = 3,
            KeepWarmAfterSeconds = 1,
            SilenceTimeoutSeconds = 5,
            PreRollSeconds = 0.1,
        });
        var frame = new byte[640];
        // Onset needs three consecutive speech frames: the silent frame at 0.04 resets the count,
        // so the frames at 0.06, 0.08 and 0.10 complete it.
        Assert.Empty(supervisor.ProcessFrame(frame, true, 0.00));
        Assert.Empty(supervisor.ProcessFrame(frame, true, 0.02));
        Assert.Empty(supervisor.ProcessFrame(frame, false, 0.04));
        Assert.Empty(supervisor.ProcessFrame(frame, true, 0.06));
        Assert.Empty(supervisor.ProcessFrame(frame, true, 0.08));

        var open = supervisor.ProcessFrame(frame, true, 0.10);
        Assert.Equal([VoiceCommandKind.OpenSession, VoiceCommandKind.FlushPreroll, VoiceCommandKind.NotifyState], open.Select(c => c.Kind));
        // The pre-roll flush carries five frames, matching 0.1 s of pre-roll at the 0.02 s frame
        // spacing.
        Assert.Equal(5, ((List<byte[]>)open[1].Payload!).Count);
        Assert.Equal(VoiceSessionState.Active, supervisor.State);

        // At 0.6 the 0.5 s of silence since the last speech at 0.10 is under KeepWarmAfterSeconds,
        // so audio is still appended; by 1.2 the silence has passed one second, and appending
        // pauses.
        Assert.Equal(VoiceCommandKind.Append, Assert.Single(supervisor.ProcessFrame(frame, false, 0.6)).Kind);
        Assert.Equal([VoiceCommandKind.PauseAppend, VoiceCommandKind.NotifyState], supervisor.ProcessFrame(frame, false, 1.2).Select(c => c.Kind));
        // Tick advances time without audio: at 4.0 the silence is 3.9 s, under the 5 s timeout; at
        // 5.2 it is 5.1 s, so the session closes and enters Cooldown.
        Assert.Empty(supervisor.Tick(4.0));
        Assert.Equal([VoiceCommandKind.CloseSession, VoiceCommandKind.NotifyState], supervisor.Tick(5.2).Select(c => c.Kind));
        Assert.Equal(VoiceSessionState.Cooldown, supervisor.State);
    }
}
