using TelreLia.Core.Storage;

namespace TelreLia.Core.Audio;

/// <summary>
/// Represents a single page of the Cartwall (soundboard).
/// </summary>
public class CartwallPage : IHasId
{
    /// <summary>
    /// The repository key is the Guid in "N" form: 32 hex digits, no hyphens. CartwallStore builds
    /// its lookup keys the same way, so the two must stay in step.
    /// </summary>
    string IHasId.Id => Id.ToString("N");

    /// <summary>Unique identifier for this page.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name of the page.</summary>
    public required string Name { get; set; }

    /// <summary>Order in which this page appears (lower numbers first).</summary>
    public int Order { get; set; }

    /// <summary>Number of rows in the grid (default: 4).</summary>
    public int Rows { get; set; } = 4;

    /// <summary>Number of columns in the grid (default: 4).</summary>
    public int Columns { get; set; } = 4;

    /// <summary>Collection of buttons on this page.</summary>
    public List<CartwallButton> Buttons { get; set; } = new();

    /// <summary>Timestamp when this page was created.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Represents a single button on a Cartwall page.
/// </summary>
public class CartwallButton
{
    /// <summary>Unique identifier for this button.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>ID of the page this button belongs to.</summary>
    public Guid PageId { get; set; }

    /// <summary>Row position (0-indexed).</summary>
    public int Row { get; set; }

    /// <summary>Column position (0-indexed).</summary>
    public int Column { get; set; }

    /// <summary>ID of the audio file assigned to this button, or null if empty.</summary>
    public Guid? AudioFileId { get; set; }

    /// <summary>Button configuration serialized as JSON.</summary>
    public string ConfigJson { get; set; } = "{}";

    /// <summary>Deserialized button configuration.</summary>
    public ButtonConfig Config
    {
        // This deserializes on every read, so each get returns a new object. Changing a property
        // on it is lost unless the whole config is assigned back. A null ConfigJson or the JSON
        // literal null gives default settings, while malformed JSON throws.
        get => System.Text.Json.JsonSerializer.Deserialize<ButtonConfig>(ConfigJson ?? "{}") ?? new ButtonConfig();
        // This replaces ConfigJson entirely with the serialized object, so fields not on
        // ButtonConfig are dropped.
        set => ConfigJson = System.Text.Json.JsonSerializer.Serialize(value);
    }
}

/// <summary>
/// Configuration options for a Cartwall button.
/// </summary>
public class ButtonConfig
{
    /// <summary>Label text displayed on the button.</summary>
    public string? Label { get; set; }

    /// <summary>Background color in hex format (e.g., "#3b82f6").</summary>
    public string Color { get; set; } = "#3b82f6";

    /// <summary>Color when the audio is playing (default: "#22c55e" - green).</summary>
    public string PlayingColor { get; set; } = "#22c55e";

    /// <summary>Color when the audio is stopping/fading out (default: "#f59e0b" - amber).</summary>
    public string StoppingColor { get; set; } = "#f59e0b";

    /// <summary>Trigger mode: OneShot, Toggle, Momentary, Loop, LoopToggle.</summary>
    public string TriggerMode { get; set; } = "OneShot";

    /// <summary>In-point in milliseconds (where playback starts). Null if not set.</summary>
    public int? InPointMs { get; set; }

    /// <summary>Out-point in milliseconds (where playback stops). Null if not set.</summary>
    public int? OutPointMs { get; set; }

    /// <summary>Playback volume from 0 to 1.</summary>
    public float Volume { get; set; } = 1.0f;

    /// <summary>Fade-in duration in milliseconds (0 = no fade-in).</summary>
    public int FadeInMs { get; set; } = 0;

    /// <summary>Fade-out duration in milliseconds (0 = no fade-out).</summary>
    public int FadeOutMs { get; set; } = 0;

    /// <summary>Crossfade duration in milliseconds for loop overlap (0 = no crossfade, instant restart).</summary>
    public int LoopOverlapCrossfadeMs { get; set; } = 0;

    /// <summary>Optional route/output sink for this button's preview and playback owner.</summary>
    public string? OutputSinkId { get; set; }

    /// <summary>Optional left channel override for legacy two-mono button routing.</summary>
    public string? LeftOutputId { get; set; }

    /// <summary>Optional right channel override for legacy two-mono button routing.</summary>
    public string? RightOutputId { get; set; }

    /// <summary>
    /// Optional player allocation tag for this button.
    /// </summary>
    public string? PlayerTag { get; set; }

    /// <summary>
    /// Optional cached JSON of the resolved channel routing mode.
    /// </summary>
    public string? ChannelRoutingJson { get; set; }

    /// <summary>Icon name from Lucide icon set (e.g., "Music", "Play", "Volume2").</summary>
    public string? IconName { get; set; }
}

/// <summary>
/// Modifier badges shown on Cartwall buttons. Mode badge from
/// trigger mode; duration badge from file length minus in/out trim.
/// </summary>
public static class CartwallModeBadges
{
    /// <summary>Short label for the trigger mode (e.g. "∞", "⇄", "1×", "HOLD"); null for unknown modes.</summary>
    public static string? ForMode(string? triggerMode)
    {
        // A null mode matches no typed pattern and, like any unrecognised mode, yields null.
        return triggerMode switch
        {
            string s when Normalize(s) == "loop" => "∞",
            string s when Normalize(s) == "toggle" => "⇄",
            string s when Normalize(s) == "oneshot" => "1×",
            string s when Normalize(s) == "momentary" => "HOLD",
            string s when Normalize(s) == "looptoggle" => "∞⇄",
            _ => null
        };
    }

    /// <summary>Formats the trim-aware play length as M:SS (or H:MM:SS over an hour); null when the duration is unknown.</summary>
    public static string? FormatDuration(TimeSpan? fileDuration, int? inPointMs, int? outPointMs)
    {
        // A missing, zero or negative file length gives null rather than "0:00".
        if (fileDuration is not { } d || d <= TimeSpan.Zero)
        {
            return null;
        }

        double fileMs = d.TotalMilliseconds;
        // The in-point is clamped into the file first, then the out-point into [in, file], which
        // keeps Math.Clamp's min no greater than its max. For example, a 90 000 ms file with in 5
        // 000 and out 65 000 gives 60 s, "1:00". An out-point of 2 000 is raised to 5 000, giving
        // "0:00". A missing out-point means the end of the file.
        double inMs = Math.Clamp(inPointMs ?? 0, 0, fileMs);
        double outMs = outPointMs is int o ? Math.Clamp(o, inMs, fileMs) : fileMs;
        return FormatSeconds(Math.Max(0, (outMs - inMs) / 1000d));
    }

    /// <summary>Formats M:SS (or H:MM:SS) for a length in seconds.</summary>
    public static string FormatSeconds(double seconds)
    {
        // Negative input is treated as zero so the divisions below never produce negative parts.
        if (seconds < 0) seconds = 0;
        // Fractions are truncated, so 59.9 gives 59. The 0.0001 s tolerance lets 59.99995 reach
        // 60, absorbing floating-point error from the millisecond arithmetic.
        int totalSeconds = (int)Math.Floor(seconds + 0.0001);
        int hours = totalSeconds / 3600;
        int minutes = totalSeconds % 3600 / 60;
        int secs = totalSeconds % 60;
        // Minutes are zero-padded only when hours are shown. For example, 3725 s gives "1:02:05"
        // and 125 s gives "2:05".
        return hours > 0
            ? $"{hours}:{minutes:D2}:{secs:D2}"
            : $"{minutes}:{secs:D2}";
    }

    // Case/variant-insensitive match so "Loop_Toggle", "LoopToggle", "looptoggle" all normalize.
    private static string Normalize(string? mode) => (mode ?? "").Replace("_", "", StringComparison.Ordinal)
                                                        .Replace("-", "", StringComparison.Ordinal)
                                                        .ToLowerInvariant();
}
