using System.Collections.Concurrent;
using TelreLia.Core.Media;
using TelreLia.Core.Storage;

namespace TelreLia.Api.MediaProcessors;

/// <summary>
/// Keeps the latest snapshot each media processor published and shows the processors, with their
/// latest values, to scripts (<c>show.processors</c>).
/// </summary>
public sealed class MediaProcessorSnapshotStore : IMediaProcessorValueSource
{
    private readonly IRepository<MediaProcessor> _processors;
    private readonly ConcurrentDictionary<string, MediaProcessorSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    private long _sequence;

    public MediaProcessorSnapshotStore(IRepository<MediaProcessor> processors)
    {
        _processors = processors;
    }

    /// <summary>Stores <paramref name="values"/> as the processor's latest snapshot and returns it.</summary>
    public MediaProcessorSnapshot Publish(MediaProcessor processor, Dictionary<string, object?> values, string source,
        DateTimeOffset now)
    {
        var snapshot = new MediaProcessorSnapshot
        {
            ProcessorId = processor.Id,
            ScriptSlug = processor.ScriptSlug,
            ProcessorType = processor.ProcessorType,
            Name = processor.Name,
            SourceTrackId = processor.SourceTrackId,
            Source = source,
            UpdatedAt = now,
            Sequence = Interlocked.Increment(ref _sequence),
            Values = values,
        };
        _snapshots[processor.Id] = snapshot;
        return snapshot;
    }

    /// <summary>The processor's latest snapshot, or null when it has published none.</summary>
    public MediaProcessorSnapshot? Get(string processorId)
        => _snapshots.TryGetValue(processorId, out var snapshot) ? snapshot : null;

    /// <inheritdoc />
    public IReadOnlyList<MediaProcessorLuaView> List()
        => Processors().OrderBy(p => p.CreatedAt).Select(View).ToList();

    /// <inheritdoc />
    public MediaProcessorLuaView? GetById(string id)
        => Processors().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) is { } p
            ? View(p)
            : null;

    /// <inheritdoc />
    public MediaProcessorLuaView? GetBySlug(string slug)
        => Processors().FirstOrDefault(p => string.Equals(p.ScriptSlug, slug, StringComparison.OrdinalIgnoreCase)) is { } p
            ? View(p)
            : null;

    // The show's LiteDB repository answers synchronously, so waiting on it here does not block.
    private IReadOnlyList<MediaProcessor> Processors() => _processors.GetAllAsync().GetAwaiter().GetResult();

    private MediaProcessorLuaView View(MediaProcessor processor)
    {
        var snapshot = Get(processor.Id);
        return new MediaProcessorLuaView
        {
            Id = processor.Id,
            Name = processor.Name,
            ProcessorType = processor.ProcessorType,
            ScriptSlug = processor.ScriptSlug,
            SourceTrackId = processor.SourceTrackId,
            Enabled = processor.Enabled,
            Source = snapshot?.Source,
            Values = snapshot?.Values ?? new Dictionary<string, object?>(StringComparer.Ordinal),
            UpdatedAt = snapshot?.UpdatedAt,
        };
    }
}
