using System.Collections.Concurrent;
using TelreLia.Core.Dmx;
using TelreLia.Core.Dmx.Flow;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Reactive bridge between the DMX hub/registry and the live IO layer.
///
/// This is the whole point of the DMX model made visible end to end:
/// because DmxHub is the single brain (channels), DmxPatchEngine is the
/// single board (mapping) and the registry holds the live I/O objects,
/// THIS is the one place that watches all three and turns the abstract
/// patch into actual movement:
///
///   universe changed (DSL/Override)  → every live PHYSICAL output endpoint
///                                      on it gets the new bytes, rendered
///                                      through its own OutputModifier
///                                      (inversion) + priority (Merge).
///   physical input arrives           → fed through the per-board PatchEngine
///                                      (inversion/priority adaptation) into
///                                      the hub (Merge) so scripts react.
///
/// Reactive, not polled: it subscribes to UniverseChanged / DataReceived /
/// registry events, so there is no second rate and no fps parameter — the
/// parametric render rate lives in the OutputController.
/// </summary>
public sealed class DmxIoRouter : IHostedService, IDisposable
{
    private readonly DmxHub _hub;
    private readonly DmxFlowEngine _flowEngine;
    private readonly IEndpointRegistry _registry;
    private readonly ILogger<DmxIoRouter> _logger;
    private readonly ConcurrentDictionary<string, (IDmxInputEndpoint Input, EventHandler<DmxDataEventArgs> Handler)> _hookedInputs = new();

    public DmxIoRouter(
        DmxHub hub,
        DmxFlowEngine flowEngine,
        IEndpointRegistry registry,
        ILogger<DmxIoRouter> logger)
    {
        _hub = hub;
        _flowEngine = flowEngine;
        _registry = registry;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Hub and registry events are subscribed before the existing endpoints are hooked, so an
        // endpoint added in between is still caught by EndpointAdded; HookInput's
        // ContainsKey/TryAdd guard keeps it from being hooked twice.
        _hub.UniverseChanged += OnUniverseChanged;
        _hub.PatchEngine.OutputReady += OnPatchOutputReady;
        _registry.EndpointAdded += OnEndpointAdded;
        _registry.EndpointRemoved += OnEndpointRemoved;

        // Hook whatever is already registered (load order safe either way:
        // these registry/hub events fire when endpoints are added at runtime,
        // so endpoints configured later (DSL) are picked up without restart).
        foreach (var ep in _registry.GetAll())
            HookInput(ep);

        _logger.LogInformation(
            "DmxIoRouter started — DMX hub output is now routed to live endpoints");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    // ── hub → hardware (output path) ─────────────────────────────────────

    private void OnUniverseChanged(object? sender, DmxUniverseChangedEventArgs e)
    {
        // Outputs that an enabled patch targets get their merged view from OnPatchOutputReady;
        // raw hub bytes here would overwrite it. Read once per change, not per endpoint.
        var patchedOutputIds = _hub.PatchEngine.GetPatches()
            .Where(p => p.Enabled && p.OutputUniverse == e.Universe)
            .Select(p => p.OutputId)
            .ToList();
        // Every live physical OUTPUT endpoint bound to this universe runs
        // its own per-patch ADAPTATION (inversion) and PRIORITY (Merge).
        foreach (var ep in _registry.GetByKind(EndpointKind.Dmx))
        {
            // GetByKind(Dmx) can return inputs and bidirectional objects, so both the output
            // interface and the Output direction are checked.
            if (ep is not IDmxOutputEndpoint output)
                continue;
            if (ep.Direction != EndpointDirection.Output || !ep.IsOpen)
                continue;
            // An output only ever receives data from the universe it is bound to.
            if (output.Universe != e.Universe) continue;
            // A flow DMX (native input, replaces the output) owns the
            // fixture: the engine drives it directly, so the 512-board →
            // fixture path must NOT also render over it (it would stomp
            // the scattered play with the raw full-board).
            if (_flowEngine.ControlsOutputEndpoint(ep.Id, ep.Name)) continue;
            if (patchedOutputIds.Any(id => id == ep.Id || id.Equals(ep.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Fire-and-forget: the task is not awaited so a slow device cannot stall the hub's
            // event. Failures are logged inside SendSafeAsync, and sends to one endpoint can
            // overlap.
            SendSafeAsync(output, e.Data);
        }
    }

    private void OnPatchOutputReady(object? sender, DmxOutputReadyEventArgs e)
    {
        // The per-board engine has rendered THIS output's full 512 view
        // (register writes + privileged force + inversion + Merge). This
        // is the single place DmxInversion is applied: after it a
        // "(inverted)" output physically de-gates its mapped slices.
        var ep = _registry.GetById(e.OutputId)
              ?? _registry
                     .GetByKind(EndpointKind.Dmx)
                     .FirstOrDefault(x => x.Name.Equals(e.OutputId, StringComparison.OrdinalIgnoreCase));
        if (ep is not IDmxOutputEndpoint output)
            return;
        if (!ep.IsOpen || output.Universe != e.Universe)
            return; // wrong universe for this endpoint
        // Same ownership rule as OnUniverseChanged: a flow DMX endpoint
        // owns its fixture — its own engine drives it directly.
        if (_flowEngine.ControlsOutputEndpoint(ep.Id, ep.Name)) return;

        SendSafeAsync(output, e.Data);
    }

    /// <summary>
    /// Catches everything, including faults after the first await, so a failed send never surfaces
    /// as an unobserved task exception.
    /// </summary>
    private async Task SendSafeAsync(IDmxOutputEndpoint output, byte[] data)
    {
        try
        {
            await output.SendAsync(data);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "DMX send failed for endpoint {Id} ({Name})", output.Id, output.Name);
        }
    }

    // ── hardware → hub (input path) ──────────────────────────────────────

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e) => HookInput(e.Endpoint);

    private void OnEndpointRemoved(object? sender, EndpointRegistryEventArgs e)
    {
        // Unhooks with the exact delegate stored at hook time; a lambda built fresh here would not
        // detach.
        if (_hookedInputs.TryRemove(e.Endpoint.Id, out var hooked))
            hooked.Input.DataReceived -= hooked.Handler;
    }

    private void HookInput(IShowEndpoint ep)
    {
        if (ep is not IDmxInputEndpoint input)
            return;
        // One handler per endpoint id, so hooking twice from StartAsync and EndpointAdded does not
        // double-feed the patch engine.
        if (_hookedInputs.ContainsKey(ep.Id))
            return;

        // ep.Id is captured so the patch engine knows which input board the data came from; a
        // throw is logged instead of reaching the endpoint's event raiser.
        EventHandler<DmxDataEventArgs> handler = (_, args) =>
        {
            try
            {
                _hub.PatchEngine.ProcessInput(ep.Id, args.Universe, args.Data);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Patch engine input processing failed for {Id}", ep.Id);
            }
        };

        // Adding to the map before subscribing means a concurrent hook of the same id loses TryAdd
        // and never subscribes.
        if (_hookedInputs.TryAdd(ep.Id, (input, handler)))
        {
            input.DataReceived += handler;

            // Virtual DMX endpoints (IO Test / mock console) push a snapshot
            // at discovery, then again on DataReceived. If the handler attaches
            // after that push, the hub would never see the current keyed view.
            if (ep is VirtualDmxEndpoint v && ep.IsOpen)
                handler(v, new DmxDataEventArgs { Universe = v.Universe, Data = v.GetChannelsCopy() });
        }
    }

    public void Dispose()
    {
        _hub.UniverseChanged -= OnUniverseChanged;
        _hub.PatchEngine.OutputReady -= OnPatchOutputReady;
        _registry.EndpointAdded -= OnEndpointAdded;
        _registry.EndpointRemoved -= OnEndpointRemoved;
        // Detaches every input using the stored handlers. Dispose is also reached through
        // StopAsync, so running it twice only repeats the unsubscribes.
        foreach (var (_, (input, handler)) in _hookedInputs)
            input.DataReceived -= handler;
        _hookedInputs.Clear();
    }
}
