/*
 * Caches the single "mobile" settings row. EnsureLoadedAsync reads it, or saves a new default row
 * if it is missing. SaveAsync writes the row, replaces the cache and raises Changed. Before
 * loading, Current is an unsaved default.
 */
using System;
using System.Threading.Tasks;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Settings;

public class MobileSettingsService
{
    private readonly IRepository<MobileSettings> _repo;
    private MobileSettings _current = new();

    public MobileSettingsService(IRepository<MobileSettings> repo) { _repo = repo; }

    public async Task EnsureLoadedAsync()
    {
        var loaded = await _repo.GetAsync("mobile");
        if (loaded is null)
        {
            loaded = new MobileSettings();
            await _repo.SaveAsync(loaded);
        }
        _current = loaded;
    }

    public MobileSettings Current => _current;
    public event Action<MobileSettings>? Changed;

    public async Task SaveAsync(MobileSettings settings)
    {
        // Forcing the id means any instance overwrites the one stored row.
        settings.Id = "mobile";
        await _repo.SaveAsync(settings);
        _current = settings;
        Changed?.Invoke(settings);
    }
}
