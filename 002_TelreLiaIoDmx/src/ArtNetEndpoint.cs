using System.Net;
using System.Net.Sockets;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Art-Net UDP output endpoint.
/// Sends DMX data wrapped in Art-DMX packets.
/// </summary>
public class ArtNetEndpoint : EndpointBase, IDmxOutputEndpoint
{
    private readonly string _targetIp;
    private readonly ILogger<ArtNetEndpoint>? _logger;
    private UdpClient? _udp;
    
    // Sequence counter (0–255)
    private static byte _sequence = 0;

    /// <summary>Gets the endpoint kind (always Dmx).</summary>
    public override EndpointKind Kind => EndpointKind.Dmx;

    /// <summary>Gets the endpoint direction (always Output).</summary>
    public override EndpointDirection Direction => EndpointDirection.Output;

    /// <summary>Gets the provider type identifier.</summary>
    public override string ProviderType => "artnet-out";

    /// <summary>Gets the Art-Net universe number.</summary>
    public int Universe { get; }

    /// <summary>
    /// Creates a new Art-Net output endpoint.
    /// </summary>
    /// <param name="universe">Art-Net universe number.</param>
    /// <param name="targetIp">Target IP address (defaults to broadcast).</param>
    /// <param name="name">Optional display name.</param>
    /// <param name="logger">Optional logger.</param>
    public ArtNetEndpoint(int universe, string targetIp = "255.255.255.255", string? name = null, ILogger<ArtNetEndpoint>? logger = null)
        : base(name ?? $"Art-Net Universe {universe}")
    {
        Universe = universe;
        _targetIp = targetIp;
        _logger = logger;
    }

    /// <summary>Opens the UDP client.</summary>
    public override Task OpenAsync(CancellationToken ct = default)
    {
        // A fresh client is made on each open. Broadcast must be enabled, or sends to the default
        // broadcast target fail.
        _udp = new UdpClient();
        _udp.EnableBroadcast = true;
        return base.OpenAsync(ct);
    }

    /// <summary>Closes the UDP client.</summary>
    public override Task CloseAsync(CancellationToken ct = default)
    {
        _udp?.Dispose();
        _udp = null;
        return base.CloseAsync(ct);
    }

    /// <summary>Sends DMX data wrapped in an Art-DMX packet.</summary>
    /// <param name="data">512-byte DMX data.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        // Sending before open or after close does nothing silently, with no exception.
        if (_udp == null || !IsOpen) return;

        // Parse and send failures, including an unparsable target IP, are logged rather than
        // thrown, so the caller's loop keeps running.
        try
        {
            var artPacket = BuildArtDmxPacket(data);
            // The target is parsed again on every send, so a bad address fails each send rather
            // than failing at construction.
            var endpoint = new IPEndPoint(IPAddress.Parse(_targetIp), ArtNetConstants.Port);
            await _udp.SendAsync(artPacket, artPacket.Length, endpoint);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Art-Net send failed");
        }
    }

    private byte[] BuildArtDmxPacket(byte[] data)
    {
        // The sequence increments on every packet built, even if the send later fails.
        var packet = new ArtDmxPacket
        {
            PortAddress = ArtNetConstants.UniverseToPortAddress(Universe),
            Sequence = _sequence++
        };
        
        // Ensure 512 bytes
        packet.DmxData = data.Length >= 512 
            ? data 
            : data.Concat(new byte[512 - data.Length]).ToArray();
        
        return packet.ToBytes();
    }
}
