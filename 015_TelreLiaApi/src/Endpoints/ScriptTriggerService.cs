using System.Collections.Concurrent;
using System.Diagnostics;
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Core.Modules;
using TelreLia.Scripting;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Runs stored scripts for their triggers: a direct run (HTTP, commands, plugins, webhooks), a
/// plugin event (<c>onPluginEvent</c>) and an OSC message to <c>/script/&lt;slug&gt;</c>
/// (<c>onOscTrigger</c>). Every run is recorded in the last-run store and the activity log.
/// </summary>
public sealed class ScriptTriggerService
{
    private const string PluginEventFunction = "onPluginEvent";
    private const string OscTriggerFunction = "onOscTrigger";

    private readonly ScriptStore _scripts;
    private readonly LuaScriptHost _host;
    private readonly ScriptLastRunStore _lastRuns;
    private readonly ScriptActivityLog _activity;
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, object?>?> _eventValues = new(StringComparer.Ordinal);

    public ScriptTriggerService(ScriptStore scripts, LuaScriptHost host, ScriptLastRunStore lastRuns, ScriptActivityLog activity)
    {
        _scripts = scripts;
        _host = host;
        _lastRuns = lastRuns;
        _activity = activity;
    }

    /// <summary>
    /// Runs the whole script with <paramref name="args"/> as its global <c>args</c> (JSON turned
    /// into Lua tables). A script the caller may not run (<see cref="AiVisibility.DenyScriptRun"/>)
    /// fails without running.
    /// </summary>
    public async Task<ScriptResult> RunStoredAsync(
        ScriptDefinition script, string source, object? args, ShowContext context, CancellationToken ct = default)
    {
        var denied = AiVisibility.DenyScriptRun(context, script);
        if (denied is not null)
        {
            _activity.Add("denied", denied, script.Id, script.Name, source);
            return ScriptResult.Fail(denied);
        }

        var globals = new Dictionary<string, object?> { ["args"] = PlainJson.From(args) };
        var startedAt = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        var result = await _host.RunAsync(script.Code, globals, ct, RunContext(script, source, context));
        stopwatch.Stop();
        Record(script, source, startedAt, stopwatch.Elapsed.TotalMilliseconds, result, null,
            result.Success ? $"Script \"{script.Name}\" executed." : $"Script \"{script.Name}\" failed: {result.Error}");
        return result;
    }

    /// <summary>Enabled scripts that declare <c>onPluginEvent</c>.</summary>
    public IReadOnlyList<ScriptDefinition> GetEventKindSubscribers()
        => _scripts.GetAllAsync().GetAwaiter().GetResult()
            .Where(s => s.Enabled && LuaScriptHost.DeclaresFunction(s.Code, PluginEventFunction))
            .ToList();

    /// <summary>
    /// Runs <c>onPluginEvent(instance, event, payload)</c> of every subscriber, all at once. The
    /// kind <c>plugin.{instance}.{event}</c> (or <c>{instance}.{event}</c>) gives the first two
    /// arguments.
    /// </summary>
    public async Task DispatchEventAsync(
        string kind, IReadOnlyDictionary<string, object?>? payload, DateTimeOffset timestamp, string correlationId)
    {
        var name = kind.StartsWith("plugin.", StringComparison.Ordinal) ? kind["plugin.".Length..] : kind;
        var dot = name.IndexOf('.');
        var instance = dot < 0 ? name : name[..dot];
        var eventName = dot < 0 ? "" : name[(dot + 1)..];
        var plainPayload = payload is null ? null : PlainJson.Map(payload);
        object?[] args = [instance, eventName, plainPayload];
        var invocation = $"{PluginEventFunction}(\"{instance}\", \"{eventName}\")";

        await Task.WhenAll(GetEventKindSubscribers().Select(async script =>
        {
            var startedAt = DateTime.UtcNow;
            var stopwatch = Stopwatch.StartNew();
            var result = await _host.RunFunctionAsync(script.Code, PluginEventFunction, args,
                CancellationToken.None, RunContext(script, "plugin-event", ShowContext.System));
            stopwatch.Stop();
            Record(script, "plugin-event", startedAt, stopwatch.Elapsed.TotalMilliseconds, result, invocation,
                result.Success
                    ? $"Plugin event {kind} ({timestamp:O}, {correlationId}) ran \"{script.Name}\"."
                    : $"Plugin event {kind} ({timestamp:O}, {correlationId}) failed in \"{script.Name}\": {result.Error}");
        }));
    }

    /// <summary>
    /// Runs <c>onOscTrigger(arg0, arg1, ...)</c> of the script whose slug is the address tail after
    /// <c>/script/</c>; null when no script has that slug.
    /// </summary>
    public async Task<ScriptResult?> DispatchOscAsync(string path, IReadOnlyList<object?> args, CancellationToken ct = default)
    {
        const string prefix = "/script/";
        var tail = path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path[prefix.Length..] : path.TrimStart('/');
        var script = await _scripts.GetBySlugAsync(tail);
        if (script is null) return null;

        var denied = AiVisibility.DenyScriptRun(ShowContext.System, script);
        if (denied is not null)
        {
            _activity.Add("denied", denied, script.Id, script.Name, "osc");
            return ScriptResult.Fail(denied);
        }

        var startedAt = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        var result = await _host.RunFunctionAsync(script.Code, OscTriggerFunction, args, ct,
            RunContext(script, "osc", ShowContext.System));
        stopwatch.Stop();
        Record(script, "osc", startedAt, stopwatch.Elapsed.TotalMilliseconds, result, $"{OscTriggerFunction} ({path})",
            result.Success
                ? $"OSC {path} ran \"{script.Name}\"."
                : $"OSC {path} failed in \"{script.Name}\": {result.Error}");
        return result;
    }

    /// <summary>Keeps the latest payload of each event kind.</summary>
    public Task CaptureEventValuesAsync(string kind, IReadOnlyDictionary<string, object?>? payload)
    {
        _eventValues[kind] = payload;
        return Task.CompletedTask;
    }

    private static ScriptRunContext RunContext(ScriptDefinition script, string source, ShowContext context) => new()
    {
        ScriptId = script.Id,
        ScriptName = script.Name,
        ToolPolicy = context.ToolPolicy!,
        CallerId = context.UserId,
        Source = source,
    };

    private void Record(ScriptDefinition script, string source, DateTime startedAt, double durationMs,
        ScriptResult result, string? invocation, string message)
    {
        _lastRuns.Record(script.Id, script.Name, source, startedAt, durationMs, result, invocation);
        _activity.Add(result.Success ? "executed" : "failed", message, script.Id, script.Name, source);
    }
}
