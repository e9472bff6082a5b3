using System.Net;
using System.Net.Sockets;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Art-Net UDP input endpoint, symmetric with <see cref="ArtNetEndpoint"/>.
/// Binds UDP port 6454 and raises <see cref="DataReceived"/> for each incoming
/// Art-DMX packet addressed to this endpoint's universe.
/// </summary>
public class ArtNetInputEndpoint : EndpointBase, IDmxInputEndpoint
{
    private readonly string _bindAddress;
    private readonly ILogger<ArtNetInputEndpoint>? _logger;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;

    // Only the current 512-byte snapshot is kept — this is a live-monitor input,
    // not a recording buffer, so historical frames are intentionally not retained.
    private readonly byte[] _current = new byte[512];

    /// <summary>Gets the endpoint kind (always Dmx).</summary>
    public override EndpointKind Kind => EndpointKind.Dmx;

    /// <summary>Gets the endpoint direction (always Input).</summary>
    public override EndpointDirection Direction => EndpointDirection.Input;

    /// <summary>Gets the provider type identifier.</summary>
    public override string ProviderType => "artnet-in";

    /// <summary>Gets the Art-Net universe number this endpoint listens for.</summary>
    public int Universe { get; }

    /// <summary>Raised each time a matching Art-DMX packet arrives.</summary>
    public event EventHandler<DmxDataEventArgs>? DataReceived;

    /// <summary>Gets the total number of matching packets received since open.</summary>
    public long PacketCount { get; private set; }

    /// <summary>Gets the UTC timestamp of the last matching packet, or null if none received.</summary>
    public DateTime? LastDataReceived { get; private set; }

    /// <summary>
    /// Creates a new Art-Net input endpoint.
    /// </summary>
    /// <param name="universe">Art-Net universe number to listen for.</param>
    /// <param name="bindAddress">Local IP address to bind (defaults to all interfaces).</param>
    /// <param name="name">Optional display name.</param>
    /// <param name="logger">Optional logger.</param>
    public ArtNetInputEndpoint(int universe, string bindAddress = "0.0.0.0", string? name = null, ILogger<ArtNetInputEndpoint>? logger = null)
        : base(name ?? $"Art-Net In Universe {universe}")
    {
        Universe = universe;
        // A blank bind address falls back to all interfaces instead of failing to parse.
        _bindAddress = string.IsNullOrWhiteSpace(bindAddress) ? "0.0.0.0" : bindAddress;
        _logger = logger;
    }

    /// <summary>Opens the UDP client and starts listening for incoming Art-DMX packets.</summary>
    public override Task OpenAsync(CancellationToken ct = default)
    {
        _udp = new UdpClient();
        // Address reuse is set before Bind so that other listeners can share the same port on this
        // host.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.ExclusiveAddressUse = false;
        _udp.Client.Bind(new IPEndPoint(IPAddress.Parse(_bindAddress), ArtNetConstants.Port));

        _cts = new CancellationTokenSource();
        // The loop is started without being awaited. CloseAsync observes it later.
        _receiveTask = ReceiveLoopAsync(_cts.Token);

        _logger?.LogInformation("Art-Net input listening on {Bind}:{Port} for universe {Universe}",
            _bindAddress, ArtNetConstants.Port, Universe);
        return base.OpenAsync(ct);
    }

    /// <summary>Stops listening and closes the UDP client.</summary>
    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancel first, then dispose the socket so that a pending receive is released either way.
        _cts?.Cancel();
        _udp?.Dispose();
        _udp = null;

        if (_receiveTask != null)
        {
            // The loop is given at most 2 seconds to finish. A timeout is ignored so that close
            // always completes.
            try { await _receiveTask.WaitAsync(TimeSpan.FromSeconds(2), ct); }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
            _receiveTask = null;
        }

        _cts?.Dispose();
        _cts = null;

        await base.CloseAsync(ct);
    }

    /// <summary>Returns a copy of the current channel snapshot for tests or diagnostics.</summary>
    public byte[] GetChannelsCopy() => (byte[])_current.Clone();

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Takes a local copy because CloseAsync nulls the field while the loop may still be
        // running.
        var udp = _udp;
        while (!ct.IsCancellationRequested && udp != null)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct);
                ProcessPacket(result.Buffer);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
            {
                // Expected when CloseAsync cancels the blocked receive.
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error receiving Art-Net packet");
            }
        }
    }

    private void ProcessPacket(byte[] data)
    {
        var packet = ArtNetPacket.Parse(data);
        if (packet is not ArtDmxPacket artDmx) return;
        // Packets for other universes, and non-DMX packets, are dropped without counting.
        if (artDmx.Universe != Universe) return;

        var source = artDmx.DmxData;
        // Overwrites from channel 1. Channels beyond the packet's payload keep their previous
        // values. A packet parsed with a short payload is already padded to 512 with zeros.
        source.AsSpan(0, Math.Min(source.Length, 512)).CopyTo(_current);

        PacketCount++;
        LastDataReceived = DateTime.UtcNow;

        DataReceived?.Invoke(this, new DmxDataEventArgs
        {
            Universe = Universe,
            Data = (byte[])_current.Clone(),
        });
    }
}
