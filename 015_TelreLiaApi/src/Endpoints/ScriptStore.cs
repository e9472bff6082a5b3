using TelreLia.Core.Modules;
using TelreLia.Core.ScriptData;
using TelreLia.Core.Storage;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// The show's scripts. Deleting marks a script deleted; deleted scripts are invisible here. A
/// script's slug is not stored: it is <see cref="ScriptDataSlug.FromName"/> of its name, so it
/// follows renames. Saving a script whose code changed records a version.
/// </summary>
public sealed class ScriptStore
{
    private readonly IRepository<ScriptDefinition> _repo;
    private readonly ScriptVersionStore _versions;

    public ScriptStore(IRepository<ScriptDefinition> repo, ScriptVersionStore versions)
    {
        _repo = repo;
        _versions = versions;
    }

    /// <summary>The slug a script is called by (OSC <c>/script/&lt;slug&gt;</c>, <c>show.scripts.&lt;slug&gt;</c>).</summary>
    public static string SlugOf(ScriptDefinition script) => ScriptDataSlug.FromName(script.Name);

    /// <summary>Every script that is not deleted.</summary>
    public async Task<IReadOnlyList<ScriptDefinition>> GetAllAsync()
        => (await _repo.GetAllAsync()).Where(s => !s.IsDeleted).ToList();

    /// <summary>The script with <paramref name="id"/>, or null when unknown or deleted.</summary>
    public async Task<ScriptDefinition?> GetAsync(string id)
    {
        var script = await _repo.GetAsync(id);
        return script is { IsDeleted: false } ? script : null;
    }

    /// <summary>
    /// The script whose slug is <paramref name="slug"/> (itself turned into a slug first, so a
    /// name works too), or null.
    /// </summary>
    public async Task<ScriptDefinition?> GetBySlugAsync(string slug)
    {
        var wanted = ScriptDataSlug.FromName(slug);
        if (wanted.Length == 0) return null;
        return (await GetAllAsync()).FirstOrDefault(s => SlugOf(s) == wanted);
    }

    /// <summary>Creates or replaces the script; a new or changed code is recorded as a version.</summary>
    public async Task<ScriptDefinition> SaveAsync(ScriptDefinition script)
    {
        var existing = await _repo.GetAsync(script.Id);
        await _repo.SaveAsync(script);
        if (existing is null || existing.Code != script.Code)
        {
            await _versions.AddAsync(script.Id, script.Name, script.Code);
        }
        return script;
    }

    /// <summary>Marks the script deleted; false when it is unknown or already deleted.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        var script = await GetAsync(id);
        if (script is null) return false;
        script.IsDeleted = true;
        await _repo.SaveAsync(script);
        return true;
    }
}
