/*
 * Records an imported audio file's metadata: location, format, tags, favourite and playable flags,
 * analysis state and play statistics.
 */
using System.Text.Json.Serialization;
using TelreLia.Core.Storage;

namespace TelreLia.Io.Audio.Models;

public class AudioFile: IHasId
{
    /// <summary>
    /// The storage key is the Guid in "N" format, 32 hex digits without hyphens, so it differs from
    /// the default Id.ToString() text.
    /// </summary>
    string IHasId.Id => Id.ToString("N");
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string FileName { get; set; }
    public required string FilePath { get; set; }
    public required string ContentType { get; set; }
    public long FileSize { get; set; }
    public TimeSpan Duration { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int BitDepth { get; set; }
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Not serialized to JSON; it defaults to case-insensitive ordinal comparison of tag strings.
    /// </summary>
    [JsonIgnore]
    public IEqualityComparer<string>? TagsComparer { get; set; } = StringComparer.OrdinalIgnoreCase;
    public string? Category { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsPlayable { get; set; } = true;
    public bool WaveformGenerated { get; set; }
    public bool SpectrogramGenerated { get; set; }
    public AnalysisStatus AnalysisStatus { get; set; }
    public string? AnalysisError { get; set; }
    public DateTime? LastPlayedAt { get; set; }
    public int PlayCount { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;
}
