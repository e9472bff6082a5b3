/*
 * Caches the "server" settings row. EnsureLoadedAsync fetches it, or saves a default if it is
 * missing. SaveAsync writes the row, swaps the cache and then raises Changed.
 */
using System;
using System.Threading.Tasks;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Settings;

public class SettingsService
{
    private readonly IRepository<ServerSettings> _repo;
    private ServerSettings _current = new();

    public SettingsService(IRepository<ServerSettings> repo) { _repo = repo; }

    public async Task EnsureLoadedAsync()
    {
        var loaded = await _repo.GetAsync("server");
        if (loaded is null)
        {
            loaded = new ServerSettings();
            await _repo.SaveAsync(loaded);
        }
        _current = loaded;
    }

    public ServerSettings Current => _current;

    public event Action<ServerSettings>? Changed;

    /// <summary>
    /// Returns the cached object without reading the repository, so changing it also changes
    /// Current.
    /// </summary>
    public Task<ServerSettings> GetAsync() => Task.FromResult(_current);

    public async Task SaveAsync(ServerSettings settings)
    {
        settings.Id = "server";
        await _repo.SaveAsync(settings);
        // The cache updates only after the save completes. If the save throws, Current and the
        // listeners keep the old settings.
        _current = settings;
        Changed?.Invoke(settings);
    }
}
