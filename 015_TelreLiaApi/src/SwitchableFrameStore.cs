using TelreLia.Core.Storage;

namespace TelreLia.Api;

/// <summary>
/// Keeps switchable frames in their repository and raises <see cref="Changed"/> with the frame id
/// after each save, select and delete.
/// </summary>
public sealed class SwitchableFrameStore
{
    private readonly IRepository<SwitchableFrame> _repo;

    public SwitchableFrameStore(IRepository<SwitchableFrame> repo) => _repo = repo;

    /// <summary>Raised synchronously with the frame id after a successful save, select or delete.</summary>
    public event Action<string>? Changed;

    public async Task<SwitchableFrame> SaveAsync(SwitchableFrame frame)
    {
        await _repo.SaveAsync(frame);
        Changed?.Invoke(frame.Id);
        return frame;
    }

    public Task<SwitchableFrame?> GetAsync(string id) => _repo.GetAsync(id);

    public Task<IReadOnlyList<SwitchableFrame>> GetAllAsync() => _repo.GetAllAsync();

    /// <summary>False (and no event) when no frame has the id.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (!await _repo.ExistsAsync(id)) return false;
        await _repo.DeleteAsync(id);
        Changed?.Invoke(id);
        return true;
    }

    /// <summary>
    /// Makes <paramref name="sourceId"/> the frame's active source and saves it. Null when no frame
    /// has the id; throws <see cref="ArgumentException"/> when the frame has no such source.
    /// </summary>
    public async Task<SwitchableFrame?> SelectAsync(string id, string sourceId)
    {
        var frame = await _repo.GetAsync(id);
        if (frame is null) return null;
        if (!frame.Sources.Any(s => s.Id == sourceId))
            throw new ArgumentException($"Frame '{frame.Name}' has no source '{sourceId}'", nameof(sourceId));
        frame.ActiveSourceId = sourceId;
        return await SaveAsync(frame);
    }
}
