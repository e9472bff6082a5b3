/*
 * Read-only processor snapshot for Lua, set once through init accessors; Id, Name, ProcessorType
 * and SourceTrackId must be supplied.
 */
namespace TelreLia.Core.Media;

/// <summary>Lua-facing snapshot shape: id, processorType, sourceTrackId, values, updatedAt, enabled.</summary>
public sealed class MediaProcessorLuaView
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string ProcessorType { get; init; }

    public string? ScriptSlug { get; init; }

    public required string SourceTrackId { get; init; }

    public bool Enabled { get; init; }

    public string? Source { get; init; }

    /// <summary>
    /// Defaults to an empty ordinal-keyed map, so Values is non-null when unset.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Values { get; init; } = new Dictionary<string, object?>(StringComparer.Ordinal);

    public DateTimeOffset? UpdatedAt { get; init; }
}
