using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TelreLia.Io.Ai;

/// <summary>
/// The server's built-in show-operations prompt, shipped as an embedded
/// resource so every consumer reads the same text.
/// </summary>
public static class ShowAgentInstructions
{
    /// <summary>
    /// The canonical show-control prompt, loaded once from the embedded
    /// resource on first use.
    /// </summary>
    public static string Base => BasePrompt.Value;

    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe execution, so concurrent first reads load the resource
    /// once; if loading throws, that exception is cached and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<string> BasePrompt = new(LoadEmbedded);

    /// <summary>
    /// Extra lines that only help when the reply will be spoken aloud: keep
    /// replies short, do not read ids or argument JSON, confirm briefly and
    /// keep listening. Kept separate from <see cref="Base"/> so voice is an
    /// opt-in on top of it.
    /// </summary>
    private const string VoiceAddendum = """

        ## Voice

        You are speaking out loud. Keep replies to one or two short sentences.
        Do not read raw JSON, GUIDs, or argument dumps unless the operator asks.
        Confirm actions in a few words ("Cartwall tile 0,0 fired.") and keep
        listening. If you need a choice, offer two or three named options, not a list of ids.
        """;

    /// <summary>
    /// Layers the shared <see cref="Base"/> with whatever the operator typed
    /// into their own prompt box (and optionally <see cref="VoiceAddendum"/>),
    /// separated by blank lines. The operator's text comes after the base.
    /// </summary>
    public static string Compose(string operatorPrompt, bool voice = false)
    {
        List<string> sections = new() { Base.TrimEnd() };
        // Null, empty or whitespace-only operator text adds no section, so there is no trailing
        // empty block. With neither extra, the result is just the trimmed base.
        if (!string.IsNullOrWhiteSpace(operatorPrompt))
        {
            sections.Add(operatorPrompt.Trim());
        }

        if (voice)
        {
            // Trim drops the raw literal's leading blank line, so the separator between sections
            // is always exactly one blank line and the heading is not pushed further down.
            sections.Add(VoiceAddendum.Trim());
        }

        return string.Join("\n\n", sections);
    }

    private static string LoadEmbedded()
    {
        using Stream stream = typeof(ShowAgentInstructions).Assembly.GetManifestResourceStream("TelreLia.Io.Ai.Prompts.show-agent-system.md")
            ?? throw new InvalidOperationException("Embedded resource 'TelreLia.Io.Ai.Prompts.show-agent-system.md' is missing from TelreLia.Io.Ai");
        using StreamReader reader = new(stream);
        // The reader detects a byte-order mark and defaults to UTF-8.
        return reader.ReadToEnd();
    }
}
