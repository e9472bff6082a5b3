using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Dmx;

/// <summary>
/// A DMX input endpoint whose channels are set in software (scripts, commands, test consoles)
/// rather than received from the network. Every change is raised as <see cref="DataReceived"/>
/// while the endpoint is open.
/// </summary>
public class VirtualDmxEndpoint : EndpointBase, IDmxInputEndpoint
{
    private readonly byte[] _channels = new byte[512];
    private readonly object _lock = new();
    private readonly IVirtualDmxStateStore? _stateStore;

    /// <summary>Gets the endpoint kind (always Dmx).</summary>
    public override EndpointKind Kind => EndpointKind.Dmx;

    /// <summary>Gets the endpoint direction (always Input).</summary>
    public override EndpointDirection Direction => EndpointDirection.Input;

    /// <summary>Gets the provider type identifier.</summary>
    public override string ProviderType => "virtual-dmx";

    /// <summary>Gets the universe this endpoint feeds.</summary>
    public int Universe { get; }

    /// <summary>Raised with a full 512-channel snapshot on open and after every change.</summary>
    public event EventHandler<DmxDataEventArgs>? DataReceived;

    /// <summary>Gets the UTC time of the last change, or null if none was made.</summary>
    public DateTime? LastDataReceived { get; private set; }

    /// <summary>
    /// Creates a virtual DMX endpoint.
    /// </summary>
    /// <param name="universe">Universe the channels belong to.</param>
    /// <param name="name">Optional display name.</param>
    /// <param name="stateStore">Optional store that keeps the channels across restarts.</param>
    public VirtualDmxEndpoint(int universe, string? name = null, IVirtualDmxStateStore? stateStore = null)
        : base(name ?? $"Virtual DMX Universe {universe}")
    {
        Universe = universe;
        _stateStore = stateStore;
    }

    /// <summary>Restores the saved channels, opens, and pushes the current snapshot.</summary>
    public override async Task OpenAsync(CancellationToken ct = default)
    {
        var saved = _stateStore?.Load(Id);
        if (saved != null)
        {
            lock (_lock)
                saved.AsSpan(0, Math.Min(saved.Length, 512)).CopyTo(_channels);
        }

        await base.OpenAsync(ct);
        Publish(GetChannelsCopy());
    }

    /// <summary>Returns a copy of the current 512 channels.</summary>
    public byte[] GetChannelsCopy()
    {
        lock (_lock) return (byte[])_channels.Clone();
    }

    /// <summary>Returns one channel (1-based); 0 outside 1–512.</summary>
    public byte GetChannel(int channel)
    {
        if (channel < 1 || channel > 512) return 0;
        lock (_lock) return _channels[channel - 1];
    }

    /// <summary>Sets one channel (1-based); channels outside 1–512 are ignored.</summary>
    public void SetChannel(int channel, byte value)
    {
        if (channel < 1 || channel > 512) return;
        Change(channels => channels[channel - 1] = value);
    }

    /// <summary>Sets consecutive channels from a 1-based start; values past channel 512 are dropped.</summary>
    public void SetChannels(int startChannel, byte[] values)
    {
        if (startChannel < 1 || startChannel > 512) return;
        var count = Math.Min(values.Length, 513 - startChannel);
        Change(channels => values.AsSpan(0, count).CopyTo(channels.AsSpan(startChannel - 1)));
    }

    /// <summary>Sets every channel to zero.</summary>
    public void Blackout() => Change(channels => Array.Clear(channels));

    private void Change(Action<byte[]> apply)
    {
        byte[] snapshot;
        lock (_lock)
        {
            apply(_channels);
            snapshot = (byte[])_channels.Clone();
        }
        _stateStore?.Save(Id, snapshot);
        Publish(snapshot);
    }

    private void Publish(byte[] snapshot)
    {
        if (!IsOpen) return;
        LastDataReceived = DateTime.UtcNow;
        DataReceived?.Invoke(this, new DmxDataEventArgs { Universe = Universe, Data = snapshot });
    }
}
