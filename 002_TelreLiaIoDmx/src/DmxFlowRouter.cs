using System.Collections.Concurrent;
using TelreLia.Core.Dmx.Flow;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Background service that connects <see cref="DmxFlowEngine"/> to live DMX endpoints in the registry:
/// a periodic tick drives flow graph evaluation, input endpoint data feeds graph input nodes, and
/// graph output is sent to the output endpoint matching the flow's assigned endpoint id or name.
///
/// Flow graphs are loaded only after <see cref="IHostApplicationLifetime.ApplicationStarted"/>
/// has fired, on a background task off the host startup thread so loading can never block startup.
///
/// Endpoints registered after router startup get their input subscriptions attached live
/// through <see cref="IEndpointRegistry.EndpointAdded"/>, so their data flows without a restart.
/// </summary>
public sealed class DmxFlowRouter : IHostedService, IDisposable
{
    /// <summary>
    /// 33 ms gives about 30 ticks per second. Timer callbacks may overlap if a tick runs longer
    /// than this.
    /// </summary>
    private const int TickIntervalMs = 33; // ~30 Hz

    private readonly DmxFlowEngine _engine;
    private readonly IEndpointRegistry _registry;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<DmxFlowRouter> _logger;
    private Timer? _tickTimer;
    private readonly ConcurrentDictionary<string, (IDmxInputEndpoint Input, EventHandler<DmxDataEventArgs> Handler)> _hookedInputs = new();

    /// <summary>Creates a new router.</summary>
    public DmxFlowRouter(DmxFlowEngine engine, IEndpointRegistry registry, IHostApplicationLifetime lifetime, ILogger<DmxFlowRouter> logger)
    {
        _engine = engine;
        _registry = registry;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscriptions are made before the existing endpoints are enumerated, so an endpoint
        // added during startup is still hooked. The ContainsKey and TryAdd checks prevent a double
        // hook.
        _engine.OutputReady += OnFlowOutputReady;
        _registry.EndpointAdded += OnEndpointAdded;
        _registry.EndpointRemoved += OnEndpointRemoved;

        foreach (var ep in _registry.GetAll())
        {
            HookInput(ep);
        }

        // Load flow graphs off the host startup path: ApplicationStarted fires after every
        // hosted service has started. Wrapping the callback in Task.Run ensures that
        // synchronous repository work can never block the ApplicationStarted callbacks.
        _lifetime.ApplicationStarted.Register(() =>
        {
            // This is fire-and-forget. Load errors are caught and logged inside the method, so
            // none go unobserved.
            _ = Task.Run(LoadGraphsAfterHttpStartAsync);
        });

        _tickTimer = new Timer(_ =>
        {
            TickSafe();
        }, null, TickIntervalMs, TickIntervalMs);

        _logger.LogInformation("DmxFlowRouter started — flow graph output is now routed to live endpoints");
        return Task.CompletedTask;
    }

    private async Task LoadGraphsAfterHttpStartAsync()
    {
        var repository = _engine.Repository;
        // With no repository, no graphs are loaded and ticks are skipped until a graph becomes
        // active some other way.
        if (repository is null) return;

        try
        {
            var graphs = await repository.GetAllAsync();
            _engine.LoadGraphs(graphs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load DMX flow graphs after HTTP startup");
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop only detaches and disposes. It does not wait for a tick already running, or for
        // in-flight sends.
        Dispose();
        return Task.CompletedTask;
    }

    private void TickSafe()
    {
        try
        {
            // Skip the tick entirely when no flow graph is active.
            if (_engine.HasActiveGraph) _engine.Tick();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Flow engine tick failed");
        }
    }

    private void OnFlowOutputReady(object? sender, DmxFlowOutputReadyEventArgs e)
    {
        // Resolve the engine's EndpointId-first binding to a live output endpoint: by
        // stable id first, then by exact name match as a compatibility fallback.
        var endpoint = _registry.GetById(e.EndpointId)
            ?? _registry.GetByKind(EndpointKind.Dmx).FirstOrDefault(ep =>
                ep.Name.Equals(e.EndpointId, StringComparison.OrdinalIgnoreCase));

        if (endpoint is IDmxOutputEndpoint output && endpoint.IsOpen)
        {
            // The send is not awaited, so the engine event never blocks on network I/O. Failures
            // are logged in SendSafeAsync.
            _ = SendSafeAsync(output, e.Data);
        }
    }

    private async Task SendSafeAsync(IDmxOutputEndpoint output, byte[] data)
    {
        try
        {
            await output.SendAsync(data);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Flow DMX send failed for endpoint {Id} ({Name})", output.Id, output.Name);
        }
    }

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e) => HookInput(e.Endpoint);

    private void OnEndpointRemoved(object? sender, EndpointRegistryEventArgs e)
    {
        // Only endpoints that were hooked as inputs are in the map, so removing any other endpoint
        // does nothing.
        if (_hookedInputs.TryRemove(e.Endpoint.Id, out var hooked))
        {
            hooked.Input.DataReceived -= hooked.Handler;
        }
    }

    private void HookInput(IShowEndpoint ep)
    {
        if (ep is not IDmxInputEndpoint input)
        {
            return;
        }
        if (_hookedInputs.ContainsKey(ep.Id)) return; // already hooked

        // The handler catches its own errors, so a failing flow cannot break the endpoint's event
        // loop.
        EventHandler<DmxDataEventArgs> handler = (_, args) =>
        {
            try
            {
                _engine.ProcessInput(ep.Id, args.Universe, args.Data);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Flow engine input processing failed for {Id}", ep.Id);
            }
        };

        // TryAdd decides the race between startup enumeration and EndpointAdded. Only the winner
        // subscribes.
        if (_hookedInputs.TryAdd(ep.Id, (input, handler)))
        {
            input.DataReceived += handler;

            // An open virtual endpoint may already hold channel state set before this hook;
            // send that snapshot once now so flows start from the current values.
            if (input is VirtualDmxEndpoint dmxInput && ep.IsOpen)
            {
                // The initial snapshot is delivered on the calling thread, before this method
                // returns.
                handler(dmxInput, new DmxDataEventArgs
                {
                    Universe = dmxInput.Universe,
                    Data = dmxInput.GetChannelsCopy()
                });
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _tickTimer?.Dispose();
        _tickTimer = null;
        _engine.OutputReady -= OnFlowOutputReady;
        _registry.EndpointAdded -= OnEndpointAdded;
        _registry.EndpointRemoved -= OnEndpointRemoved;
        // Enumerating a ConcurrentDictionary while it is modified does not throw. Clear then drops
        // any entries left.
        foreach (var (_, hooked) in _hookedInputs)
        {
            hooked.Input.DataReceived -= hooked.Handler;
        }
        _hookedInputs.Clear();
    }
}
