/*
 * Builds the session.update message for OpenAiRealtimeSession in its nested layout. It sets the
 * session type "realtime", puts turn detection and the input format under audio.input, and puts
 * voice, speed and the output format under audio.output. Both formats use
 * OpenAiRealtimeSession.WireSampleRate, which is the rate its resamplers convert to and from.
 * Function tools are built as in GrokSessionBuilder, but there is no web search option.
 */
using System.Text.Json;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// Session.update for GA OpenAI Realtime.
/// </summary>
public static class OpenAiSessionBuilder
{
    public static JsonElement BuildSessionUpdate(
        string voice,
        string instructions,
        IReadOnlyList<(string Name, string Description, string ParametersJson)> tools,
        double audioOutputSpeed = 1.0)
    {
        // GA 24 kHz wire format — the session resamples to/from 16 kHz
        var toolList = tools.Select(t => new Dictionary<string, object?>
        {
            ["type"] = "function",
            ["name"] = t.Name,
            ["description"] = t.Description,
            ["parameters"] = JsonSerializer.Deserialize<JsonElement>(t.ParametersJson)
        }).Cast<object?>().ToList();

        // Speed is clamped to 0.25–1.5, so 0.1 becomes 0.25 and 3.0 becomes 1.5. Blank
        // instructions fall back to the default prompt.
        return JsonSerializer.SerializeToElement(new
        {
            type = "session.update",
            session = new
            {
                type = "realtime",
                instructions = string.IsNullOrWhiteSpace(instructions)
                    ? "You are an AI assistant on a live show. Be concise."
                    : instructions,
                audio = new
                {
                    input = new
                    {
                        format = new { type = "audio/pcm", rate = OpenAiRealtimeSession.WireSampleRate },
                        turn_detection = new { type = "server_vad", silence_duration_ms = 800 }
                    },
                    output = new
                    {
                        format = new { type = "audio/pcm", rate = OpenAiRealtimeSession.WireSampleRate },
                        voice,
                        speed = Math.Clamp(audioOutputSpeed, 0.25, 1.5)
                    }
                },
                tools = toolList
            }
        });
    }
}
