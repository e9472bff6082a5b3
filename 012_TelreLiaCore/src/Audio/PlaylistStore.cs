using TelreLia.Core.Storage;

namespace TelreLia.Core.Audio;

/// <summary>
/// Stores the playlists. Raises Changed only after a successful save or delete.
/// </summary>
public class PlaylistStore
{
    private readonly IRepository<Playlist> _repo;
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public PlaylistStore(IRepository<Playlist> repo)
    {
        _repo = repo;
    }

    /// <summary>Raised after a playlist was saved or deleted.</summary>
    public event Action? Changed;

    /// <summary>
    /// Creates or replaces a playlist by its id. A playlist without a number (0 or less) gets the
    /// next one after the highest in use.
    /// </summary>
    public async Task<Playlist> SaveAsync(Playlist playlist)
    {
        await _saveLock.WaitAsync();
        try
        {
            if (playlist.Number <= 0)
            {
                var all = await _repo.GetAllAsync();
                playlist.Number = all.Where(p => p.Id != playlist.Id).Select(p => p.Number).DefaultIfEmpty(0).Max() + 1;
            }
            await _repo.SaveAsync(playlist);
        }
        finally
        {
            _saveLock.Release();
        }
        Changed?.Invoke();
        return playlist;
    }

    /// <summary>The playlist with <paramref name="id"/>, or null.</summary>
    public async Task<Playlist?> GetAsync(Guid id) => await _repo.GetAsync(id.ToString("N"));

    /// <summary>Every playlist.</summary>
    public async Task<IReadOnlyList<Playlist>> GetAllAsync() => await _repo.GetAllAsync();

    /// <summary>
    /// The playlist named by a Guid, its number ("3") or its tag ("PL3", any case); null when
    /// none matches.
    /// </summary>
    public async Task<Playlist?> FindAsync(string? idOrNumberOrTag)
    {
        if (string.IsNullOrWhiteSpace(idOrNumberOrTag)) return null;
        var key = idOrNumberOrTag.Trim();
        if (Guid.TryParse(key, out var id)) return await GetAsync(id);

        if (key.StartsWith("PL", StringComparison.OrdinalIgnoreCase)) key = key[2..];
        if (!int.TryParse(key, out var number)) return null;
        return (await _repo.GetAllAsync()).FirstOrDefault(p => p.Number == number);
    }

    /// <summary>Deletes a playlist; false for an unknown id.</summary>
    public async Task<bool> DeleteAsync(Guid id)
    {
        if (!await _repo.ExistsAsync(id.ToString("N"))) return false;

        await _repo.DeleteAsync(id.ToString("N"));
        Changed?.Invoke();
        return true;
    }
}
