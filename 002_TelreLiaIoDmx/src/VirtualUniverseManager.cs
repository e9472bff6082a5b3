using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Dmx;

/// <summary>
/// The virtual inputs scripts write to, one <see cref="VirtualDmxEndpoint"/> per universe. A
/// universe's endpoint is taken from the registry, or created, registered and opened on first
/// write, so the routers carry its channels into the hub like any other input.
/// </summary>
public sealed class VirtualUniverseManager
{
    private readonly IEndpointRegistry _registry;
    private readonly IVirtualDmxStateStore? _stateStore;
    private readonly object _lock = new();

    /// <summary>Creates a manager over the endpoint registry.</summary>
    public VirtualUniverseManager(IEndpointRegistry registry, IVirtualDmxStateStore? stateStore = null)
    {
        _registry = registry;
        _stateStore = stateStore;
    }

    /// <summary>Sets one channel (1-based) of a universe's virtual input.</summary>
    public void SetChannel(int universe, int channel, byte value)
        => GetOrCreate(universe).SetChannel(channel, value);

    /// <summary>Sets consecutive channels of a universe's virtual input from a 1-based start.</summary>
    public void SetChannelRange(int universe, int startChannel, byte[] values)
        => GetOrCreate(universe).SetChannels(startChannel, values);

    /// <summary>Returns one channel (1-based) of a universe's virtual input; 0 when it has none.</summary>
    public byte GetChannel(int universe, int channel)
        => Find(universe)?.GetChannel(channel) ?? 0;

    /// <summary>Sets every channel of a universe's virtual input to zero.</summary>
    public void Blackout(int universe)
        => Find(universe)?.Blackout();

    private VirtualDmxEndpoint? Find(int universe)
        => _registry.GetByKind(EndpointKind.Dmx)
            .OfType<VirtualDmxEndpoint>()
            .FirstOrDefault(ep => ep.Universe == universe);

    private VirtualDmxEndpoint GetOrCreate(int universe)
    {
        lock (_lock)
        {
            var existing = Find(universe);
            if (existing != null) return existing;

            // A fixed id per universe lets the state store find the channels again after a restart.
            var endpoint = new VirtualDmxEndpoint(universe, stateStore: _stateStore);
            endpoint.AssignId($"virtual-dmx-{universe}");
            _registry.AddEndpoint(endpoint);
            // Opening completes synchronously and pushes the restored snapshot to the routers
            // hooked by the registry's EndpointAdded.
            endpoint.OpenAsync().GetAwaiter().GetResult();
            return endpoint;
        }
    }
}
