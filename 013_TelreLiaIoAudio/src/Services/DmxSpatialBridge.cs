using TelreLia.Core.Endpoints;
using TelreLia.Core.Spatial;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Services;

/// <summary>
/// Connects DMX input endpoints to spatial panning control.
///
/// Enriched output zone configuration stores which DMX endpoint and channels
/// control each zone's X and Y pan position. This bridge subscribes to
/// IDmxInputEndpoint.DataReceived events and updates zone positions accordingly.
///
/// DMX values are expected as 8-bit unsigned (0-255). They are mapped to
/// normalized position coordinates in the range [-1, 1].
/// </summary>
public class DmxSpatialBridge : IHostedService, IDisposable
{
    private readonly ISpatialService _spatial;
    private readonly IEndpointRegistry _registry;
    private readonly ISpatialPositionNotifier _notifier;
    private readonly ILogger<DmxSpatialBridge> _logger;
    private readonly SpatialAudioRouter? _router;
    private readonly HashSet<string> _subscribedIds = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTime> _dirtyZones = new();
    private readonly Dictionary<string, Task> _endpointTails = new();
    private Timer? _persistTimer;

    public DmxSpatialBridge(
        ISpatialService spatial,
        IEndpointRegistry registry,
        ISpatialPositionNotifier notifier,
        ILogger<DmxSpatialBridge>? logger = null,
        SpatialAudioRouter? router = null)
    {
        _spatial = spatial;
        _registry = registry;
        _notifier = notifier;
        _logger = logger;
        _router = router;
    }

    /// <summary>
    /// The handler is attached before existing endpoints are enumerated so an endpoint added in
    /// between is not missed. _subscribedIds prevents a double subscription if it shows up both
    /// ways.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _registry.EndpointAdded += OnEndpointAdded;

        // Subscribe to any endpoints that already exist
        foreach (var endpoint in _registry.GetAll())
            TrySubscribe(endpoint);

        // Clear dirty zones every 2s
        _persistTimer = new Timer(PersistDirtyZones, null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        _logger?.LogInformation("[DmxSpatialBridge] Started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _registry.EndpointAdded -= OnEndpointAdded;

        _persistTimer?.Dispose();
        _persistTimer = null;

        _logger?.LogInformation("[DmxSpatialBridge] Stopped");
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _persistTimer?.Dispose();
    }

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e)
    {
        TrySubscribe(e.Endpoint);
    }

    private void TrySubscribe(IShowEndpoint endpoint)
    {
        if (endpoint is not IDmxInputEndpoint dmxEp)
            return;

        lock (_lock)
        {
            // The id check runs under the lock so concurrent adds of the same endpoint subscribe
            // only once.
            if (!_subscribedIds.Add(endpoint.Id))
                return; // already subscribed
        }

        dmxEp.DataReceived += OnDmxDataReceived;
        _logger?.LogDebug("[DmxSpatialBridge] Subscribed to DMX endpoint {Id}", endpoint.Id);
    }

    private void OnDmxDataReceived(object? sender, DmxDataEventArgs e)
    {
        // Resolve endpoint ID from the sender (IShowEndpoint has Id property)
        if (sender is not IShowEndpoint ep)
            return;

        var endpointId = ep.Id;

        // Handle DMX data on a background thread to avoid blocking the UDP receive loop
        lock (_lock)
        {
            var previous = _endpointTails.TryGetValue(endpointId, out var tail) ? tail : Task.CompletedTask;
            _endpointTails[endpointId] = previous.ContinueWith(async _ =>
            {
                // The task is not awaited, so any exception must be caught here. Frames for one
                // endpoint run one after another in arrival order.
                try
                {
                    await ProcessDmxDataAsync(endpointId, e.Data);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "[DmxSpatialBridge] Error processing DMX data for endpoint {Id}", endpointId);
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Every frame rescans all layouts and acts only on DMX-enabled outputs bound to this endpoint;
    /// the id match ignores case.
    /// </summary>
    private async Task ProcessDmxDataAsync(string endpointId, byte[] data)
    {
        var layouts = await _spatial.GetAllLayoutsAsync();

        foreach (var layout in layouts)
        {
            foreach (var output in layout.Outputs)
            {
                if (!output.DmxControlEnabled)
                    continue;

                if (!string.Equals(output.DmxSourceEndpointId, endpointId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Channels are 1-based
                var idxX = output.DmxChannelX - 1;
                // Channel 1 maps to index 0. Channel 0, or a channel beyond the frame, skips the
                // output.
                var idxY = output.DmxChannelY - 1;

                if (idxX < 0 || idxX >= data.Length || idxY < 0 || idxY >= data.Length)
                    continue;

                // Map 8-bit DMX to [-1, 1]:  0→-1,  127.5→0,  255→+1
                var x = data[idxX] / 127.5 - 1.0;
                // 0 gives -1.0, 128 gives about 0.0039, and 255 gives +1.0. No byte value lands
                // exactly on 0.
                var y = data[idxY] / 127.5 - 1.0;

                // Clamp for safety
                x = Math.Clamp(x, -1.0, 1.0);
                // With byte input the values are already in range, so the clamp does not change
                // them.
                y = Math.Clamp(y, -1.0, 1.0);

                await _spatial.UpdateOutputAsync(output.Id, o =>
                {
                    o.X = x;
                    o.Y = y;
                });
                // Playing spatial players re-pan to the moved output.
                if (_router is not null) await _router.OnSpatialOutputMovedAsync(output.Id);

                // Track dirty zone
                lock (_lock) { _dirtyZones[output.Id.ToString()] = DateTime.UtcNow; }

                // Broadcast position to webclients
                try
                {
                    // A notify failure is logged, and the remaining outputs are still processed.
                    await _notifier.NotifyZoneMoved(output.Id.ToString(), x, y);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "[DmxSpatialBridge] SignalR notify failed for zone {Id}", output.Id);
                }
            }
        }
    }

    /// <summary>
    /// The timer callback only empties the dirty map. It runs on a thread-pool thread, hence the
    /// lock.
    /// </summary>
    private void PersistDirtyZones(object? state)
    {
        lock (_lock)
        {
            _dirtyZones.Clear();
        }
    }
}
