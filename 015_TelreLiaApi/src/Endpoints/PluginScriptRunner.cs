using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Commands;
using TelreLia.Plugins;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Runs a stored script on a plugin's request (source "plugin"), as <c>/api/v1/scripts/{id}/run</c>
/// does, without waiting for it. An unknown script or a failed run is reported to the plugin's
/// <c>warn</c>. The script services are resolved on first use: the plugin manager that takes this
/// runner is itself reached from the script host.
/// </summary>
public sealed class PluginScriptRunner : IPluginScriptRunner
{
    private readonly IServiceProvider _services;
    private readonly ILogger<PluginScriptRunner> _logger;

    public PluginScriptRunner(IServiceProvider services, ILogger<PluginScriptRunner> logger)
    {
        _services = services;
        _logger = logger;
    }

    public void RunScript(string scriptId, IReadOnlyDictionary<string, object?>? args, Action<string> warn)
    {
        _ = RunAsync(scriptId, args, warn);
    }

    private async Task RunAsync(string scriptId, IReadOnlyDictionary<string, object?>? args, Action<string> warn)
    {
        try
        {
            var script = await _services.GetRequiredService<ScriptStore>().GetAsync(scriptId);
            if (script is null)
            {
                warn($"Script '{scriptId}' not found");
                return;
            }

            var result = await _services.GetRequiredService<ScriptTriggerService>()
                .RunStoredAsync(script, "plugin", args, ShowContext.System);
            if (!result.Success)
            {
                warn($"Script '{script.Name}' failed: {result.Error}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Plugin run of script {ScriptId} failed", scriptId);
            warn($"Script '{scriptId}' failed: {ex.Message}");
        }
    }
}
