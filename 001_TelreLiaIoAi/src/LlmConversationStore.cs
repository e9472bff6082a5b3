using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelreLia.Io.Ai;

/// <summary>
/// In-memory, per-conversation history for an LLM client.
///
/// Gives the box its own short-term memory so the model can hold a
/// multi-turn exchange with a person about a given conversation: each
/// <c>conversation</c> id accumulates the user/assistant turns, up to a
/// rolling window.
///
/// Purely process-local: it does not survive a restart and is never
/// persisted.
/// </summary>
public sealed class LlmConversationStore
{
    /// <summary>
    /// Default cap on the number of messages retained per conversation
    /// (12 turns at <see cref="DefaultMaxMessages"/> / 2, each turn being one
    /// user and one assistant message).
    /// </summary>
    public const int DefaultMaxMessages = 24;

    // Guarded by _lock. Ids are compared case-insensitively.
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly int _maxMessages;
    private readonly object _lock = new();

    public LlmConversationStore(int maxMessages = DefaultMaxMessages)
    {
        // Floor of 2 so one completed turn (a user message plus an assistant reply) always fits;
        // 0, 1 or a negative value all become 2.
        _maxMessages = Math.Max(2, maxMessages);
    }

    /// <summary>
    /// Snapshot of the prior conversation (deep-cloned), or empty when there
    /// is none. The new user + assistant pair is recorded separately with
    /// <see cref="Append"/> once the model has answered.
    /// </summary>
    public IReadOnlyList<JsonObject> GetHistory(string conversation)
    {
        lock (_lock)
        {
            if (!_entries.TryGetValue(conversation, out var entry)) return Array.Empty<JsonObject>();
            // Deep clones let the caller add the new user message or edit parts without changing
            // stored history; the copy is made inside the lock so a concurrent Append cannot
            // change the list while it is read.
            return entry.History.Select(m => (JsonObject)m.DeepClone()).ToList();
        }
    }

    /// <summary>
    /// Record a completed turn: the user message that was sent and the
    /// assistant's final text. The user message is stored as-is (so a
    /// multimodal part list survives). The whole conversation is then trimmed
    /// to <see cref="_maxMessages"/>, dropping the oldest messages first.
    /// </summary>
    public void Append(string conversation, JsonObject userMessage, string assistantText)
    {
        var now = DateTime.UtcNow;
        // Text is extracted before taking the lock, so the locked section only does list work.
        var userText = ExtractText(userMessage);

        lock (_lock)
        {
            if (!_entries.TryGetValue(conversation, out var entry))
            {
                entry = new Entry { CreatedAt = now };
                _entries[conversation] = entry;
            }

            // Model history — the raw turn messages (clones), for resending.
            entry.History.Add((JsonObject)userMessage.DeepClone());
            entry.History.Add(new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = assistantText,
            });

            // Side channel: the plain text transcript, for reading.
            entry.Transcript.Add(new ChatTurn("user", userText, now));
            entry.Transcript.Add(new ChatTurn("assistant", assistantText, now));
            entry.UpdatedAt = now;

            while (entry.History.Count > _maxMessages) entry.History.RemoveAt(0);
            while (entry.Transcript.Count > _maxMessages) entry.Transcript.RemoveAt(0);
        }
    }

    /// <summary>One turn of a conversation's plain text transcript.</summary>
    public sealed record ChatTurn(string Role, string Text, DateTime At);

    /// <summary>Everything retained for one conversation — see <see cref="Get"/>.</summary>
    public sealed record ConversationDetail(
        string Id,
        string Title,
        DateTime CreatedAt,
        DateTime UpdatedAt,
        IReadOnlyList<ChatTurn> Messages);

    /// <summary>List row for <see cref="List"/>.</summary>
    public sealed record ConversationSummary(
        string Id,
        string Title,
        DateTime CreatedAt,
        DateTime UpdatedAt,
        int MessageCount,
        string? Preview);

    /// <summary>
    /// All retained conversations, most recently updated first.
    /// <see cref="Get"/> returns the transcript for one.
    /// </summary>
    public IReadOnlyList<ConversationSummary> List()
    {
        lock (_lock)
        {
            return _entries
                .Select(kv => ToSummary(kv.Key, kv.Value))
                .OrderByDescending(s => s.UpdatedAt)
                .ToList();
        }
    }

    /// <summary>One conversation's full plain text transcript, or null when unknown.</summary>
    public ConversationDetail? Get(string conversation)
    {
        lock (_lock)
        {
            return _entries.TryGetValue(conversation, out var entry)
                ? new ConversationDetail(conversation, TitleOf(entry), entry.CreatedAt, entry.UpdatedAt, entry.Transcript.ToList())
                : null;
        }
    }

    /// <summary>Forget one conversation's history. Returns false when unknown.</summary>
    public bool Remove(string conversation)
    {
        lock (_lock) return _entries.Remove(conversation);
    }

    /// <summary>Forget every conversation. Returns how many were dropped.</summary>
    public int Clear()
    {
        lock (_lock)
        {
            var count = _entries.Count;
            _entries.Clear();
            return count;
        }
    }

    private static ConversationSummary ToSummary(string id, Entry entry)
    {
        // The preview prefers the latest assistant reply; it falls back to the last turn of any
        // role.
        var last = entry.Transcript.LastOrDefault(t => t.Role == "assistant") ?? entry.Transcript.LastOrDefault();
        return new ConversationSummary(
            id,
            TitleOf(entry),
            entry.CreatedAt,
            entry.UpdatedAt,
            entry.Transcript.Count,
            PreviewOf(last?.Text));
    }

    /// <summary>The first user message, trimmed and character-capped, for a row label.</summary>
    private static string TitleOf(Entry entry)
    {
        // The title comes from the oldest user turn still retained, so once trimming drops the
        // first turn the title moves to a later message.
        var first = entry.Transcript.FirstOrDefault(t => t.Role == "user")?.Text?.Trim() ?? "";
        if (first.Length == 0) return "New chat";
        var oneLine = first.Replace('\n', ' ').Replace('\r', ' ');
        // Example: an 80-character message is cut to its first 72 characters, trailing spaces are
        // removed and "…" is added, giving at most 73 characters.
        return oneLine.Length > 72 ? oneLine[..72].TrimEnd() + "…" : oneLine;
    }

    private static string? PreviewOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only '\n' is replaced here, unlike TitleOf, so a lone '\r' stays in the preview.
        var oneLine = text.Trim().Replace('\n', ' ');
        return oneLine.Length > 140 ? oneLine[..140].TrimEnd() + "…" : oneLine;
    }

    /// <summary>
    /// Plain text of a message, whose <c>content</c> is either a string or a
    /// multipart array (of <c>{ type: text }</c> / other parts). Non-text parts
    /// are skipped — the transcript is for reading.
    /// </summary>
    internal static string ExtractText(JsonObject message)
    {
        var content = message["content"];

        // A JSON null content gives no JsonValue and falls through to the final return, giving "".
        if (content is JsonValue asValue && asValue.TryGetValue<string>(out var text))
            return text ?? "";

        if (content is JsonArray parts)
        {
            var pieces = new List<string>();
            foreach (var part in parts)
            {
                // GetValue<string> throws when "type" or "text" is present but not a string, and
                // that exception leaves Append before the lock, so nothing is recorded.
                if (part is JsonObject partObject && partObject["type"]?.GetValue<string>() == "text")
                    pieces.Add(partObject["text"]?.GetValue<string>() ?? "");
                else if (part is JsonValue partValue && partValue.TryGetValue<string>(out var asText))
                    pieces.Add(asText ?? "");
            }
            // Empty pieces are dropped so skipped parts add no blank lines.
            return string.Join("\n", pieces.Where(p => p.Length > 0));
        }

        // Other shapes, such as a number or an object, are kept as raw JSON text in the
        // transcript.
        return content?.ToJsonString() ?? "";
    }

    private sealed class Entry
    {
        public List<JsonObject> History { get; } = new();
        public List<ChatTurn> Transcript { get; } = new();
        public DateTime CreatedAt { get; init; }
        public DateTime UpdatedAt { get; set; }
    }
}
