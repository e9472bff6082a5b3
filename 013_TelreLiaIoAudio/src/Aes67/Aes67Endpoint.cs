/*
 * Streams the audio engine's network mix to an IPv4 multicast group by owning an Aes67Transmitter.
 * The constructor only stores settings. OpenAsync checks them, picks a source address, builds an
 * Aes67StreamConfig and starts a new transmitter, then marks the endpoint open and healthy.
 * CloseAsync and DisposeAsync shut the transmitter down and report the endpoint offline. Calling
 * OpenAsync while already open does nothing.
 */
using TelreLia.Core.Endpoints;

using Microsoft.Extensions.Logging;

using System.Net;
using System.Net.Sockets;

namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// AES67 / Ravenna network output endpoint. The audio engine's network mix bus is
/// rendered to RTP multicast directly, with SAP/SDP announcements so receivers can
/// discover the stream.
///
///   * 1–8 channels, packet times up to 4 ms
///   * always transmits 24-bit PCM (L24)
/// </summary>
public sealed class Aes67Endpoint : EndpointBase, IAudioEndpoint
{
    private readonly AudioEngine _engine;
    private readonly ILogger<Aes67Endpoint> _logger;

    private readonly string _multicastGroup;
    private readonly int _port;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly double _packetTimeMs;

    /// <summary>
    /// Null until the first successful OpenAsync and again after CloseAsync; at most one
    /// transmitter is held at a time.
    /// </summary>
    private Aes67Transmitter? _transmitter;

    public override EndpointKind Kind => EndpointKind.AudioNetwork;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => "aes67";
    public string DeviceName => $"{_multicastGroup}:{_port}";
    public int SampleRate => _sampleRate;
    public int Channels => _channels;

    /// <summary>
    /// Sink id the cue routing layer addresses this endpoint by.
    /// </summary>
    public string SinkId => "aes67:" + Id;

    /// <summary>
    /// Stores the settings without checking them, so invalid values only show up later when
    /// OpenAsync throws ArgumentException.
    /// </summary>
    public Aes67Endpoint(
        string name,
        AudioEngine engine,
        string multicastGroup,
        int port,
        int sampleRate,
        int channels,
        double packetTimeMs,
        ILogger<Aes67Endpoint> logger)
        : base(name)
    {
        _engine = engine;
        _logger = logger;
        _multicastGroup = multicastGroup;
        _port = port;
        _sampleRate = sampleRate;
        _channels = channels;
        _packetTimeMs = packetTimeMs;
    }

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen) return;

        // Validate everything up front so a misconfigured endpoint doesn't sit
        // "open" in a half-broken state with no stream running.
        if (!IPAddress.TryParse(_multicastGroup, out var group)
            || group.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || group.GetAddressBytes()[0] is < 224 or > 239)
        {
            throw new ArgumentException(
                $"'{_multicastGroup}' is not a valid IPv4 multicast group (224.0.0.0 – 239.255.255.255).");
        }
        if (_port is < 1 or > 65535)
            throw new ArgumentException($"Port {_port} is out of range (1–65535).");
        if (_channels is < 1 or > 8)
            throw new ArgumentException($"Channel count {_channels} is out of range (1–8).");
        // Zero or negative packet times are rejected and 4 ms is the largest allowed, so 4.0
        // passes and 4.5 throws.
        if (_packetTimeMs is <= 0 or > 4)
            throw new ArgumentException($"Packet time {_packetTimeMs} ms is out of range (0–4 ms].");

        var lanIp = NetworkSpeakerService.TryDetectLanIPv4();
        // When no LAN IPv4 address is found, the loopback address becomes the source handed to the
        // transmitter.
        var sourceIp = lanIp is null ? IPAddress.Loopback : IPAddress.Parse(lanIp);

        var config = new Aes67StreamConfig
        {
            Id = Id,
            Name = Name,
            MulticastAddress = _multicastGroup,
            Port = _port,
            SampleRate = _sampleRate,
            Channels = _channels,
            PacketTimeMs = _packetTimeMs,
        };

        // Any leftover transmitter is disposed first, so its socket and send loop are released
        // before the replacement starts.
        if (_transmitter is not null)
        {
            await _transmitter.DisposeAsync();
        }
        _transmitter = new Aes67Transmitter(_engine, config, sourceIp, _logger);
        _transmitter.Start();

        IsOpen = true;
        // Integer division truncates the rate shown in the message, so 44100 Hz reads as 44 kHz.
        SetHealth(EndpointHealth.Healthy(
            $"Streaming to {_multicastGroup}:{_port} ({_sampleRate / 1000} kHz, {_channels} ch)"));
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Works even if the endpoint was never opened: with no transmitter, only the open flag and
        // health change.
        if (_transmitter is not null)
        {
            await _transmitter.DisposeAsync();
            _transmitter = null;
        }
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
    }

    /// <summary>
    /// Disposing is the same as closing, and the endpoint can be reopened afterwards.
    /// </summary>
    public override async ValueTask DisposeAsync() => await CloseAsync();
}
