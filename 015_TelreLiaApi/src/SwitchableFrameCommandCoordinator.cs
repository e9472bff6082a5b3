/*
 * Mirrors the frame store into the command registry: start subscribes to the store's change event
 * and syncs every stored frame, and each later change syncs just that frame. A sync re-reads the
 * frame and either registers a freshly built select command or unregisters it when the frame is
 * gone. The semaphore runs one sync at a time, and the set of registered ids lets stop remove
 * every command it added.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Commands;
using TelreLia.Scripting;

namespace TelreLia.Api;

/// <summary>
/// While running, keeps one <c>frame.{id}.select</c> command registered per switchable frame:
/// all frames at start, then each frame again whenever the store reports it changed.
/// </summary>
public sealed class SwitchableFrameCommandCoordinator : IHostedService
{
    /// <summary>Provider type under which frames appear as script objects.</summary>
    public const string ProviderType = "switchable-frame";

    /// <summary>
    /// The actions every frame offers as a script object; command id
    /// <c>frame.{frameId}.{action id}</c>.
    /// </summary>
    public static readonly IReadOnlyList<ScriptObjectAction> Actions =
    [
        new ScriptObjectAction(
            "select",
            "select",
            "Select source",
            "Switches the frame to one of its sources.",
            [new ScriptObjectArgument("source", "Source id", "text", true, null)]),
    ];

    private readonly SwitchableFrameStore _store;
    private readonly ICommandRegistry _registry;
    private readonly ILogger<SwitchableFrameCommandCoordinator> _logger;
    /// <summary>
    /// Serialises syncs and stop so the registered set and the registry change together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _registered = new(StringComparer.Ordinal);

    public SwitchableFrameCommandCoordinator(SwitchableFrameStore store, ICommandRegistry registry,
        ILogger<SwitchableFrameCommandCoordinator> logger)
    {
        _store = store;
        _registry = registry;
        _logger = logger;
    }

    /// <summary>The command id that selects a source of frame <paramref name="frameId"/>.</summary>
    public static string SelectCommandId(string frameId) => $"frame.{frameId}.select";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before listing means a frame changed during start still gets its own sync.
        _store.Changed += OnChanged;
        foreach (var frame in await _store.GetAllAsync())
            await SyncAsync(frame.Id);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _store.Changed -= OnChanged;
        // Stop waits for any running sync before unregistering, so none registers a command after
        // the clear.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            foreach (var id in _registered) _registry.Unregister(SelectCommandId(id));
            _registered.Clear();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Fire-and-forget is acceptable here because SyncAsync catches and logs its own exceptions.
    /// </summary>
    private void OnChanged(string frameId) => _ = SyncAsync(frameId);

    private async Task SyncAsync(string frameId)
    {
        await _gate.WaitAsync();
        try
        {
            // The frame is re-read on every sync, so however change events interleave, the last
            // sync reflects the stored state.
            var frame = await _store.GetAsync(frameId);
            if (frame is null)
            {
                // A deleted frame is unregistered only if this coordinator registered it.
                if (_registered.Remove(frameId)) _registry.Unregister(SelectCommandId(frameId));
                return;
            }
            // Rebuilding on each change keeps the command's source options in step with the
            // frame's sources.
            _registry.Register(BuildSelect(frame));
            _registered.Add(frameId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Switchable frame {Id}: command sync failed", frameId);
        }
        finally { _gate.Release(); }
    }

    private Command BuildSelect(SwitchableFrame frame)
    {
        // The handler captures only the id, so each call acts on the stored frame rather than on
        // this snapshot.
        var frameId = frame.Id;
        return new Command
        {
            Id = SelectCommandId(frameId),
            Summary = $"Select a source of frame '{frame.Name}'",
            Module = "frames",
            Args =
            [
                new CommandArgDef
                {
                    Key = "source",
                    Label = "Source",
                    Type = "select",
                    Required = true,
                    Options = frame.Sources.Select(s => new CommandArgOption { Value = s.Id, Label = s.Name }).ToList(),
                },
            ],
            Handler = async (_, args, _) =>
            {
                // Lua passes the named key; OSC's default mapping passes it as arg0.
                var source = args.GetString("source");
                // An empty named key falls back to the positional argument.
                if (string.IsNullOrEmpty(source)) source = args.GetString("arg0");
                if (string.IsNullOrEmpty(source)) return CommandResult.Fail("source is required");
                try
                {
                    // A null result means the frame was deleted after registration. An unknown
                    // source id throws ArgumentException, which becomes a failed result below.
                    var selected = await _store.SelectAsync(frameId, source);
                    return selected is null
                        ? CommandResult.Fail($"Frame '{frameId}' not found")
                        : CommandResult.Ok(selected);
                }
                catch (ArgumentException ex)
                {
                    return CommandResult.Fail(ex.Message);
                }
            },
        };
    }
}
