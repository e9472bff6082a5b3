/*
 * Exposes stored scripts as call targets: one lookup by slug and one listing, both mapping each
 * script definition to a target that carries its id, name, slug, code and both enabled flags.
 */
using TelreLia.Api.Endpoints;
using TelreLia.Core.Modules;
using TelreLia.Scripting;

namespace TelreLia.Api.Scripting;

/// <summary>The stored scripts as call targets of <c>show.scripts.&lt;slug&gt;</c>.</summary>
public sealed class ScriptCallCatalog : IScriptCallCatalog
{
    private readonly ScriptStore _scripts;

    public ScriptCallCatalog(ScriptStore scripts) => _scripts = scripts;

    public async Task<ScriptCallTarget?> FindBySlugAsync(string slug, CancellationToken ct = default)
    {
        var script = await _scripts.GetBySlugAsync(slug);
        return script is null ? null : ToTarget(script);
    }

    /// <summary>
    /// Scripts whose slug comes out empty are left out of the list, because nothing can call them
    /// by slug.
    /// </summary>
    public async Task<IReadOnlyList<ScriptCallTarget>> ListAsync(CancellationToken ct = default)
        => (await _scripts.GetAllAsync())
            .Where(s => ScriptStore.SlugOf(s).Length > 0)
            .Select(ToTarget)
            .ToList();

    private static ScriptCallTarget ToTarget(ScriptDefinition script)
        => new(script.Id, script.Name, ScriptStore.SlugOf(script), script.Code, script.Enabled, script.AiEnabled);
}
