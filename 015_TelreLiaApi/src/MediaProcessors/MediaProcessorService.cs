using TelreLia.Core.Media;
using TelreLia.Core.Storage;

namespace TelreLia.Api.MediaProcessors;

/// <summary>
/// The show's media processors: stores them and, on each <see cref="Tick"/>, publishes synthetic
/// landmark data for every processor that should get it, at no more than its rate. Live processors
/// get no snapshots, as nothing reads their tracks.
/// </summary>
public sealed class MediaProcessorService
{
    private readonly IRepository<MediaProcessor> _repository;
    private readonly MediaProcessorSnapshotStore _snapshots;
    private readonly MediaProcessorRateLimiter _limiter = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<MediaProcessor>? _processors;

    public MediaProcessorService(IRepository<MediaProcessor> repository, MediaProcessorSnapshotStore snapshots)
    {
        _repository = repository;
        _snapshots = snapshots;
    }

    /// <summary>Every processor, oldest first.</summary>
    public async Task<IReadOnlyList<MediaProcessor>> ListAsync()
    {
        var processors = await LoadAsync();
        lock (processors) return processors.OrderBy(p => p.CreatedAt).ToList();
    }

    /// <summary>The processor with <paramref name="id"/>, or null.</summary>
    public async Task<MediaProcessor?> GetAsync(string id)
    {
        var processors = await LoadAsync();
        lock (processors) return processors.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Stores <paramref name="processor"/> under a new id.</summary>
    public async Task<MediaProcessor> CreateAsync(MediaProcessor processor)
    {
        processor.Id = MediaProcessorIds.NewId();
        processor.CreatedAt = processor.UpdatedAt = DateTimeOffset.UtcNow;
        await SaveAsync(processor);
        return processor;
    }

    /// <summary>Replaces the processor with <paramref name="id"/>; null when there is none.</summary>
    public async Task<MediaProcessor?> UpdateAsync(string id, MediaProcessor processor)
    {
        var existing = await GetAsync(id);
        if (existing is null) return null;
        processor.Id = id;
        processor.CreatedAt = existing.CreatedAt;
        processor.UpdatedAt = DateTimeOffset.UtcNow;
        _limiter.Reset(id);
        await SaveAsync(processor);
        return processor;
    }

    /// <summary>Deletes the processor; false when there is none.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        var processors = await LoadAsync();
        await _gate.WaitAsync();
        try
        {
            lock (processors)
            {
                if (processors.RemoveAll(p => p.Id == id) == 0) return false;
            }
            await _repository.DeleteAsync(id);
        }
        finally
        {
            _gate.Release();
        }
        _limiter.Reset(id);
        return true;
    }

    /// <summary>The latest snapshot of a processor, or null when it has published none.</summary>
    public MediaProcessorSnapshot? GetSnapshot(string id) => _snapshots.Get(id);

    /// <summary>
    /// Publishes a synthetic snapshot for every processor that synthesizes
    /// (<see cref="MediaPipeSynthetic.ShouldSynthesize"/>) and whose rate admits one at <paramref name="now"/>.
    /// </summary>
    public void Tick(DateTimeOffset now)
    {
        var processors = _processors;
        if (processors is null) return;
        MediaProcessor[] current;
        lock (processors) current = processors.ToArray();
        foreach (var processor in current)
        {
            if (!MediaPipeSynthetic.ShouldSynthesize(processor)) continue;
            if (!_limiter.TryAdmit(processor.Id, processor.MaxRateHz, now)) continue;
            var values = MediaPipeSynthetic.Generate(processor.ProcessorType, processor.Options, now, processor.Id);
            _snapshots.Publish(processor, values, "synthetic", now);
        }
    }

    /// <summary>Reads the stored processors once; later changes go through this service.</summary>
    public async Task<List<MediaProcessor>> LoadAsync()
    {
        if (_processors is { } loaded) return loaded;
        await _gate.WaitAsync();
        try
        {
            return _processors ??= (await _repository.GetAllAsync()).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveAsync(MediaProcessor processor)
    {
        var processors = await LoadAsync();
        await _gate.WaitAsync();
        try
        {
            await _repository.SaveAsync(processor);
            lock (processors)
            {
                processors.RemoveAll(p => p.Id == processor.Id);
                processors.Add(processor);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
