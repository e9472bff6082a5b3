using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using TelreLia.Io.Audio.Aes67;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>
/// One ST 2110-30 multicast stream: its own UDP socket, RTP sequence/SSRC, SDP and
/// optional SAP announcement. Channels are the consecutive slice of the device bus
/// assigned to it, packetised as L24 at 48 kHz.
/// </summary>
internal sealed class Smpte2110Sender : IAsyncDisposable
{
    private readonly UdpClient _udp;
    private readonly IPEndPoint _destination;
    private readonly SapAnnouncer? _sap;
    private readonly byte[] _wireBuffer;
    private readonly float[] _sliceBuffer;
    private readonly uint _ssrc;
    private readonly byte _payloadType;
    private readonly int _framesPerPacket;
    private readonly int _channels;
    private readonly ILogger _logger;
    private ushort _sequence;

    public int StreamIndex { get; }
    public int StartChannel1Based { get; }
    public int Channels => _channels;

    public string MulticastAddress { get; }
    public int Port { get; }

    /// <summary>The complete SDP attached to this stream (and announced via SAP).</summary>
    public string Sdp { get; }

    public uint Ssrc => _ssrc;

    public Smpte2110Sender(
        int streamIndex,
        Smpte2110StreamSlice slice,
        string multicast,
        int port,
        byte payloadType,
        int framesPerPacket,
        double packetTimeMs,
        string sessionName,
        IPAddress originator,
        int ptpDomain,
        Smpte2110NetProfile net,
        ILogger logger)
    {
        StreamIndex = streamIndex;
        StartChannel1Based = slice.StartChannel1Based;
        _channels = slice.Channels;
        _framesPerPacket = framesPerPacket;
        _payloadType = payloadType;
        _logger = logger;
        MulticastAddress = multicast;
        Port = port;
        // A random 32-bit SSRC is chosen per sender instance; the mask keeps the low 32 bits.
        _ssrc = (uint)(Random.Shared.NextInt64() & 0xFFFFFFFF);

        _udp = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress must be set before Bind to take effect.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        var bind = net.BindIp;
        // Binds only for a concrete NIC, using an ephemeral port.
        if (!IPAddress.Any.Equals(bind))
        {
            try { _udp.Client.Bind(new IPEndPoint(bind, 0)); }
            catch (SocketException) { /* unbound socket then sends via the default route */ }
        }
        Smpte2110Sockets.Apply(_udp, bind, net.Ttl, net.Dscp, net.Loopback);
        _udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, Math.Clamp(net.Ttl, 1, 255));
        _udp.MulticastLoopback = net.Loopback;
        // Throws if multicast is not an IP address literal.
        var group = IPAddress.Parse(multicast);
        _destination = new IPEndPoint(group, port);

        // L24 is 3 bytes per sample. For example, 48 frames × 8 channels gives 384 samples, so the
        // buffer is 12 + 1152 = 1164 bytes.
        var sliceSamples = framesPerPacket * slice.Channels;
        _sliceBuffer = new float[sliceSamples];
        _wireBuffer = new byte[RtpPacket.HeaderSize + sliceSamples * Smpte2110Packing.BytesPerL24Sample]; // L24

        // The rate is fixed at 48000 and BitsPerSample keeps its default of 24, matching the L24
        // encoding. The SSRC as session id keeps streams made in the same second apart.
        Sdp = Smpte2110SdpBuilder.Build(new Smpte2110SdpInfo
        {
            SessionName = sessionName,
            SessionDescription = $"SMPTE ST 2110-30 ch {slice.StartChannel1Based}-{slice.StartChannel1Based + slice.Channels - 1}",
            SessionId = _ssrc,
            OriginatorAddress = originator.ToString(),
            MulticastAddress = multicast,
            Port = port,
            PayloadType = payloadType,
            SampleRate = Smpte2110Packing.SampleRateHz,
            Channels = slice.Channels,
            PacketTimeMs = packetTimeMs,
            PtpDomain = ptpDomain,
            MediaId = $"TX{streamIndex + 1}",
        });

        _sap = net.SapEnabled ? new SapAnnouncer(Sdp, originator) : null;
    }

    public void Start() => _sap?.Start();

    /// <summary>
    /// Extract this stream's channel slice from the device bus buffer, write an RTP
    /// header and send. Non-blocking.
    /// </summary>
    public Task SendAsync(float[] interleavedDevice, int deviceChannels, uint rtpTimestamp, CancellationToken ct)
    {
        var sampleCount = _framesPerPacket * _channels;
        var slice = _sliceBuffer.AsSpan(0, sampleCount);
        // Converts to a zero-based offset. With 64 device channels and start 9, frame 2 reads from
        // index 2*64+8 = 136.
        var offset = StartChannel1Based - 1;
        var src = interleavedDevice.AsSpan();
        for (var frame = 0; frame < _framesPerPacket; frame++)
        {
            var srcBase = (frame * deviceChannels) + offset;
            var dstBase = frame * _channels;
            for (var c = 0; c < _channels; c++)
                slice[dstBase + c] = srcBase + c < src.Length ? src[srcBase + c] : 0f;
        }

        // _wireBuffer and _sequence are shared across calls, so a call must not start before the
        // previous returned task completes.
        RtpPacket.WriteHeader(_wireBuffer.AsSpan(0, RtpPacket.HeaderSize), _payloadType, _sequence, rtpTimestamp, _ssrc);
        RtpPacket.EncodeFloatsAsL24(slice, _wireBuffer.AsSpan(RtpPacket.HeaderSize, sampleCount * Smpte2110Packing.BytesPerL24Sample));
        // The ushort wraps from 65535 to 0, as RTP sequence numbers do.
        _sequence++;

        try
        {
            return _udp.SendAsync(_wireBuffer, _wireBuffer.Length, _destination);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only synchronous failures land here; a fault in the returned task goes to the
            // caller.
            _logger.LogDebug(ex, "ST 2110 TX stream {Index} send failed", StreamIndex);
            return Task.CompletedTask;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The SAP announcer is disposed before the socket.
        if (_sap is not null)
            await _sap.DisposeAsync();
        _udp.Dispose();
    }
}
