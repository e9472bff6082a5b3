using TelreLia.Core.Storage;

namespace TelreLia.Api.Endpoints;

/// <summary>Numbered code versions per script.</summary>
public sealed class ScriptVersionStore
{
    private readonly IRepository<ScriptVersionHistory> _repo;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ScriptVersionStore(IRepository<ScriptVersionHistory> repo) => _repo = repo;

    /// <summary>Appends <paramref name="code"/> as the script's next version and returns it.</summary>
    public async Task<ScriptVersion> AddAsync(string scriptId, string name, string code)
    {
        await _gate.WaitAsync();
        try
        {
            var history = await _repo.GetAsync(scriptId) ?? new ScriptVersionHistory { Id = scriptId };
            var version = new ScriptVersion
            {
                Number = history.Versions.Count == 0 ? 1 : history.Versions.Max(v => v.Number) + 1,
                Name = name,
                Code = code,
                SavedAt = DateTime.UtcNow,
            };
            history.Versions.Add(version);
            await _repo.SaveAsync(history);
            return version;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The script's versions, newest first; empty when it has none.</summary>
    public async Task<IReadOnlyList<ScriptVersion>> ListAsync(string scriptId)
    {
        var history = await _repo.GetAsync(scriptId);
        return history is null ? [] : history.Versions.OrderByDescending(v => v.Number).ToList();
    }

    /// <summary>Version <paramref name="number"/> of the script, or null.</summary>
    public async Task<ScriptVersion?> GetAsync(string scriptId, int number)
    {
        var history = await _repo.GetAsync(scriptId);
        return history?.Versions.FirstOrDefault(v => v.Number == number);
    }
}
