/*
 * Test doubles for the scripting runtime. The command bus queues each call and answers from a
 * per-id result table, and the catalog serves a fixed array. The host bindings keep every log,
 * variable and event a Lua instance reports, plus its latest status. A test writes main.lua and
 * any other files into a TempLuaPackage, then starts a LuaInstanceRuntime on it with a
 * RecordingLuaHostBindings. It then reads or awaits what the bindings recorded, and disposing the
 * package deletes its folder.
 */
using System.Collections.Concurrent;
using TelreLia.Core.Commands;
using TelreLia.Scripting;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Tests.Scripting;

/// <summary>Command bus that records every command and answers with a fixed result per id.</summary>
internal sealed class RecordingScriptCommandBus : ICommandBus
{
    /// <summary>
    /// Each ExecuteAsync call is queued in arrival order with its id, arguments and context, so a
    /// test can check both what ran and in which order.
    /// </summary>
    public ConcurrentQueue<(string Id, Dictionary<string, object?>? Args, ShowContext Ctx)> Calls { get; } = new();
    public Dictionary<string, CommandResult> Results { get; } = new();

    public Task<CommandResult> ExecuteAsync(string commandId, Dictionary<string, object?>? args, ShowContext ctx, CancellationToken ct = default)
    {
        Calls.Enqueue((commandId, args, ctx));
        // An id with no entry in Results answers CommandResult.Ok(), so a test only sets the
        // results it cares about.
        return Task.FromResult(Results.TryGetValue(commandId, out var result) ? result : CommandResult.Ok());
    }
}

/// <summary>Script catalog over a fixed list of targets.</summary>
internal sealed class ListScriptCallCatalog(params ScriptCallTarget[] targets) : IScriptCallCatalog
{
    /// <summary>
    /// The slug must match exactly, and an unknown slug gives null. If two targets share a slug,
    /// the first in the array wins.
    /// </summary>
    public Task<ScriptCallTarget?> FindBySlugAsync(string slug, CancellationToken ct = default) =>
        Task.FromResult(targets.FirstOrDefault(t => t.Slug == slug));

    public Task<IReadOnlyList<ScriptCallTarget>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ScriptCallTarget>>(targets);
}

/// <summary>Host bindings that keep what a plugin instance reports.</summary>
internal sealed class RecordingLuaHostBindings : IHostBindings
{
    public ConcurrentQueue<(LuaLogLevel Level, string Message)> Logs { get; } = new();
    public ConcurrentDictionary<string, object?> Variables { get; } = new();
    public ConcurrentQueue<(string Id, IReadOnlyDictionary<string, object?>? Payload)> Events { get; } = new();
    public (string State, string Message)? Status { get; private set; }

    public void Log(LuaLogLevel level, string message) => Logs.Enqueue((level, message));
    public void SetStatus(string state, string message) => Status = (state, message);
    public void SetVariable(string id, object? value) => Variables[id] = value;
    /// <summary>
    /// A missing id and an id set to null both read back as null here; WaitForVariableAsync tells
    /// them apart.
    /// </summary>
    public object? GetVariable(string id) => Variables.TryGetValue(id, out var value) ? value : null;
    public void Emit(string eventId, IReadOnlyDictionary<string, object?>? payload) => Events.Enqueue((eventId, payload));

    /// <summary>Waits until a variable is set, failing the test after the timeout.</summary>
    public async Task<object?> WaitForVariableAsync(string id, int timeoutMs = 5000)
    {
        // TickCount64 is a monotonic millisecond counter, so clock changes do not move the
        // deadline; the variable is polled every 10 ms.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            // Returns as soon as the key exists, even when the value set was null.
            if (Variables.TryGetValue(id, out var value)) return value;
            await Task.Delay(10);
        }
        throw new TimeoutException($"variable '{id}' was never set");
    }
}

/// <summary>A plugin package folder in the temp directory, removed on dispose.</summary>
internal sealed class TempLuaPackage : IDisposable
{
    public TempLuaPackage(string mainLua)
    {
        Root = Path.Combine(Path.GetTempPath(), "telrelia-lua-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Write("main.lua", mainLua);
    }

    public string Root { get; }

    public void Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>Starts a runtime on this package with the given capabilities.</summary>
    public async Task<LuaInstanceRuntime> StartAsync(RecordingLuaHostBindings bindings, LuaRuntimeOptions? options = null,
        params string[] capabilities)
    {
        var runtime = new LuaInstanceRuntime(options);
        // The instance id and entry file are fixed, duplicate capability names collapse in the
        // set, and the instance gets an empty configuration.
        var descriptor = new LuaInstanceDescriptor("test-instance", Root, "main.lua",
            new HashSet<string>(capabilities), new Dictionary<string, object?>(), bindings);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await runtime.StartAsync(descriptor, cts.Token);
        return runtime;
    }

    public void Dispose()
    {
        // A file still held open makes Delete throw IOException, which is ignored so disposal
        // never fails a test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
