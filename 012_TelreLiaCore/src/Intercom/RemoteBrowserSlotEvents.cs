namespace TelreLia.Core.Intercom;

/// <summary>
/// Remote-browser slot connection-state event vocabulary. One binding asserts
/// one of these names when its watched slot crosses edges; the target fires in
/// parallel. Aggregate names pair with per-media pulses:
/// receivingAudioVideo + audioOrVideoLost ride alongside receiving* and lost-*.
/// </summary>
public static class RemoteBrowserSlotEvents
{
    /// <summary>Fire after this much stable publish state (single flaps under 500 ms ignored).</summary>
    public static readonly TimeSpan MediaHold = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// These strings are persisted in bindings and compared ordinally; renaming one drops saved
    /// bindings on the next Normalize.
    /// </summary>
    public const string ClientConnected = "clientConnected";
    public const string ReceivingVideo = "receivingVideo";
    public const string VideoLost = "videoLost";
    public const string ReceivingAudio = "receivingAudio";
    public const string AudioLost = "audioLost";
    public const string ReceivingAudioVideo = "receivingAudioVideo";
    public const string AudioOrVideoLost = "audioOrVideoLost";

    /// <summary>Action-button target kind.</summary>
    public const string ActionButton = "actionButton";

    /// <summary>Script target kind. targetId is a saved script file name.</summary>
    public const string Script = "script";

    /// <summary>Grace before the target fires; 0 = immediate. Absent stored value means 0.</summary>
    public const int DelayMsMin = 0;

    /// <summary>
    /// Upper bound for DelayMs; ClampDelayMs and the binding's Clone both rely on it.
    /// </summary>
    public const int DelayMsMax = 5000;

    /// <summary>All asserted event names the engine may emit.</summary>
    public static readonly string[] All =
    [
        ClientConnected,
        ReceivingVideo,
        VideoLost,
        ReceivingAudio,
        AudioLost,
        ReceivingAudioVideo,
        AudioOrVideoLost,
    ];

    /// <summary>Clamp persisted delay to the allowed range.</summary>
    public static int ClampDelayMs(int delayMs) =>
        Math.Clamp(delayMs, DelayMsMin, DelayMsMax);

    /// <summary>Opposite transition that supersedes a pending delay, or null.</summary>
    public static string? InverseOf(string eventName) => eventName switch
    {
        ReceivingVideo => VideoLost,
        VideoLost => ReceivingVideo,
        ReceivingAudio => AudioLost,
        AudioLost => ReceivingAudio,
        ReceivingAudioVideo => AudioOrVideoLost,
        AudioOrVideoLost => ReceivingAudioVideo,
        _ => null,
    };

    /// <summary>
    /// The name is trimmed before the match, but the match itself is case-sensitive.
    /// </summary>
    public static bool IsKnown(string? name) =>
        !string.IsNullOrWhiteSpace(name) && All.Contains(name.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Normalize target kind to actionButton or script. UI sends "actionButton".
    /// Aliases coerce to actionButton or script. Unknown → null, dropped.
    /// </summary>
    public static string? NormalizeKind(string? kind)
    {
        // A null kind becomes an empty string, so it matches no alias and returns null.
        var t = (kind ?? "").Trim();
        if (t.Equals(ActionButton, StringComparison.OrdinalIgnoreCase)
            || t.Equals("action-button", StringComparison.OrdinalIgnoreCase)
            || t.Equals("button", StringComparison.OrdinalIgnoreCase)
            || t.Equals("deck", StringComparison.OrdinalIgnoreCase))
        {
            return ActionButton;
        }

        if (t.Equals(Script, StringComparison.OrdinalIgnoreCase)
            || t.Equals("lua", StringComparison.OrdinalIgnoreCase))
        {
            return Script;
        }

        return null;
    }

    /// <summary>Normalize a list for persistence; drops unknown entries.</summary>
    public static List<RemoteBrowserEventBinding> Normalize(IEnumerable<RemoteBrowserEventBinding>? bindings)
    {
        var output = new List<RemoteBrowserEventBinding>();
        if (bindings is null)
        {
            return output;
        }

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var src in bindings)
        {
            // A missing event name becomes empty and is dropped by IsKnown.
            var name = src.Event?.Trim() ?? "";
            if (!IsKnown(name))
            {
                continue;
            }

            var kind = NormalizeKind(src.TargetKind);
            var targetId = src.TargetId?.Trim() ?? "";
            // Entries with an unknown kind or no target id are dropped rather than repaired.
            if (kind is null || targetId.Length == 0)
            {
                continue;
            }

            // A blank id gets a fresh 12-hex-character id; duplicates within one list are
            // re-minted, so output ids are unique within that list.
            var id = string.IsNullOrWhiteSpace(src.Id) ? Guid.NewGuid().ToString("N")[..12] : src.Id.Trim();
            if (!seenIds.Add(id))
            {
                // Duplicate id — mint a fresh one.
                id = Guid.NewGuid().ToString("N")[..12];
            }

            output.Add(new RemoteBrowserEventBinding
            {
                Id = id,
                Event = name,
                TargetKind = kind,
                TargetId = targetId,
                DeckId = string.IsNullOrWhiteSpace(src.DeckId) ? null : src.DeckId.Trim(),
                PageId = string.IsNullOrWhiteSpace(src.PageId) ? null : src.PageId.Trim(),
                DelayMs = ClampDelayMs(src.DelayMs),
            });
        }

        return output;
    }
}

/// <summary>
/// One persisted binding: assert an event on a remote-browser slot and fire a
/// target. Slot identity is the event source (not stored here).
/// </summary>
public sealed class RemoteBrowserEventBinding
{
    /// <summary>
    /// Defaults to a new 12-hex-character id, so a binding constructed without one still gets a
    /// unique key.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>Asserted event name (see <see cref="RemoteBrowserSlotEvents.All"/>).</summary>
    public string Event { get; set; } = RemoteBrowserSlotEvents.ClientConnected;

    /// <summary><c>actionButton</c> or <c>script</c>.</summary>
    public string TargetKind { get; set; } = RemoteBrowserSlotEvents.ActionButton;

    /// <summary>Action-button id inside the chosen deck, or script name.</summary>
    public string TargetId { get; set; } = "";

    /// <summary>Saved deck id.</summary>
    public string? DeckId { get; set; }

    /// <summary>Saved page id; optional.</summary>
    public string? PageId { get; set; }

    /// <summary>Grace before the target fires; clamped to 0–5000.</summary>
    public int DelayMs { get; set; }

    /// <summary>
    /// The copy gets a new id so it can sit in the same list without colliding, and its delay is
    /// re-clamped.
    /// </summary>
    public RemoteBrowserEventBinding Clone() => new()
    {
        Id = Guid.NewGuid().ToString("N")[..12],
        Event = Event,
        TargetKind = TargetKind,
        TargetId = TargetId,
        DeckId = DeckId,
        PageId = PageId,
        DelayMs = RemoteBrowserSlotEvents.ClampDelayMs(DelayMs),
    };
}
