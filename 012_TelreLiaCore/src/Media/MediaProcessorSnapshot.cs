using System.Text.Json;

namespace TelreLia.Core.Media;

/// <summary>
/// Point-in-time landmark / detection payload for Lua and the web UI.
/// </summary>
public sealed class MediaProcessorSnapshot
{
    public string ProcessorId { get; set; } = "";

    public string? ScriptSlug { get; set; }

    public string ProcessorType { get; set; } = "";

    public string Name { get; set; } = "";

    public string SourceTrackId { get; set; } = "";

    /// <summary>real | synthetic.</summary>
    public string Source { get; set; } = "synthetic";

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Lets readers detect a newer snapshot even when UpdatedAt is unchanged.
    /// </summary>
    public long Sequence { get; set; }

    /// <summary>
    /// Holds the map produced for the processor type, such as the synthetic output maps.
    /// </summary>
    public Dictionary<string, object?> Values { get; set; } = new(StringComparer.Ordinal);
}
