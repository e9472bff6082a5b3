/*
 * Builds the session.update message that GrokRealtimeSession sends right after connecting. It
 * contains function tools made from caller-supplied name, description and parameters JSON text,
 * plus an optional web_search tool. It also sets server-side voice detection, PCM input and output
 * at VoiceAgentConstants.SampleRate, and a clamped playback speed.
 */
using System.Text.Json;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// Grok Realtime session.update — mirrors OpenAI shape but labels voice/model.
/// </summary>
public static class GrokSessionBuilder
{
    public static JsonElement BuildSessionUpdate(
        string voice,
        string instructions,
        IReadOnlyList<(string Name, string Description, string ParametersJson)> tools,
        double audioOutputSpeed = 1.0,
        bool enableWebSearch = false)
    {
        // ParametersJson is parsed so it is embedded as a JSON object rather than a quoted string.
        // Malformed text throws JsonException here.
        var toolList = tools.Select(t => new Dictionary<string, object?>
        {
            ["type"] = "function",
            ["name"] = t.Name,
            ["description"] = t.Description,
            ["parameters"] = JsonSerializer.Deserialize<JsonElement>(t.ParametersJson)
        }).ToList<object?>();

        if (enableWebSearch)
            toolList.Add(new Dictionary<string, object?> { ["type"] = "web_search" });

        // Speed is clamped to 0.7–1.5, so 2.0 becomes 1.5 and 0.5 becomes 0.7. Blank instructions
        // fall back to the default prompt.
        return JsonSerializer.SerializeToElement(new
        {
            type = "session.update",
            session = new
            {
                voice,
                instructions = string.IsNullOrWhiteSpace(instructions)
                    ? "You are an AI assistant on a live show. Be concise."
                    : instructions,
                turn_detection = new { type = "server_vad", silence_duration_ms = 800 },
                audio = new
                {
                    input = new { format = new { type = "audio/pcm", rate = VoiceAgentConstants.SampleRate } },
                    output = new
                    {
                        format = new { type = "audio/pcm", rate = VoiceAgentConstants.SampleRate },
                        speed = Math.Clamp(audioOutputSpeed, 0.7, 1.5)
                    }
                },
                tools = toolList
            }
        });
    }
}
