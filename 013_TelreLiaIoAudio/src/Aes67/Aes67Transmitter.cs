using Microsoft.Extensions.Logging;

using System.Net;
using System.Net.Sockets;
using TelreLia.Io.Audio.Smpte2110;

namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// One outgoing AES67 stream: pulls mixed samples from <see cref="AudioEngine"/>,
/// encodes them as L24 RTP packets, and sends to the stream's multicast group on the
/// configured port. In parallel it publishes the SDP descriptor via the internal
/// SAP announcer so AES67 receivers can discover it without coordination.
/// </summary>
/// <remarks>
/// RTP header follows RFC 3550 §5.1 (no header extension, no CSRC list — CSRC count = 0):
///   byte 0: V=2, P=0, X=0, CC=0 → 0x80
///   byte 1: M=0  | payload type (e.g., 96)
///   bytes 2–3:   sequence number (BE)
///   bytes 4–7:   RTP timestamp (BE; +framesPerPacket per packet, 32-bit wrap)
///   bytes 8–11:  SSRC (32-bit value derived from the creation time)
/// Payload is L24 big-endian signed samples, 3 bytes per channel per frame.
/// </remarks>
public sealed class Aes67Transmitter : IAsyncDisposable, IAudioSink
{
    private readonly AudioEngine _engine;
    private readonly Aes67StreamConfig _config;
    private readonly ILogger _logger;

    private readonly UdpClient _udp;
    private readonly IPEndPoint _destination;
    private readonly SapAnnouncer _sap;
    private readonly uint _ssrc;

    private readonly byte[] _wireBuffer;
    private readonly float[] _mixBuffer;
    /// <summary>
    /// For example, 1 ms at 48 kHz in stereo is 48 frames × 2 = 96 samples, which is 288 payload
    /// bytes plus a 12-byte header.
    /// </summary>
    private readonly int _samplesPerPacket;  // total samples across all channels

    private CancellationTokenSource? _cts;
    private Task? _loop;

    private ushort _sequenceNumber;
    private uint _rtpTimestamp;
    private bool _running;

    public string Id => _config.SinkId;
    public string DisplayName => _config.Name;
    public string Kind => "aes67";

    public int SampleRate => _config.SampleRate;
    public int Channels => _config.Channels;
    public bool IsRunning => _running;

    public Aes67Transmitter(AudioEngine engine, Aes67StreamConfig config, IPAddress localSourceIp, ILogger logger)
    {
        _engine = engine;
        _config = config;
        _logger = logger;

        _udp = new UdpClient(AddressFamily.InterNetwork)
        {
            MulticastLoopback = true,
        };
        // one router hop past the local segment, with headroom
        _udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
        _destination = new IPEndPoint(IPAddress.Parse(config.MulticastAddress), config.Port);
        // A wrapped tick count is used; two transmitters created in the same tick would get the
        // same SSRC.
        _ssrc = unchecked((uint)DateTime.UtcNow.Ticks);

        // Rounding adjusts odd packet times: 0.333 ms at 48 kHz gives 15.98, which rounds to 16
        // frames, and the pacing follows the rounded frame count.
        int framesPerPacket = (int)Math.Round(config.PacketTimeMs * config.SampleRate / 1000.0);
        _samplesPerPacket = framesPerPacket * config.Channels;
        _mixBuffer = new float[_samplesPerPacket];
        _wireBuffer = new byte[RtpPacket.HeaderSize + _samplesPerPacket * 3];

        var sdp = Smpte2110SdpBuilder.Build(new Smpte2110SdpInfo
        {
            SessionName = "DalleNix - " + config.Name,
            SessionId = _ssrc,
            OriginatorAddress = localSourceIp.ToString(),
            MulticastAddress = config.MulticastAddress,
            Port = config.Port,
            PayloadType = config.PayloadType,
            SampleRate = config.SampleRate,
            Channels = config.Channels,
            PacketTimeMs = config.PacketTimeMs,
        });
        _sap = new SapAnnouncer(sdp, localSourceIp);
    }

    public void Start()
    {
        // Start runs only once; after dispose the transmitter is not restarted, because a new one
        // is created instead.
        if (_loop is not null) return;

        _cts = new CancellationTokenSource();
        _sap.Start();
        _running = true;
        _loop = Task.Run(() => RunAsync(_cts.Token));

        _logger.LogInformation(
            "AES67 transmitter started: {Name} → {Group}:{Port} ({Rate} Hz, {Ch} ch)",
            _config.Name, _config.MulticastAddress, _config.Port, _config.SampleRate, _config.Channels);
    }

    /// <summary>
    /// pacing loop: drains one packet's worth of samples from the mix bus and sends
    /// it; sleeps until the next packet time. UDP carries no inherent flow control,
    /// so the loop tracks a wall-clock target advanced by the packet time.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        // The interval is derived from the frames actually sent per packet, so 48 frames at 48 kHz
        // gives 10,000 ticks. Fractional ticks are carried in a remainder so the rate does not
        // drift.
        int framesPerPacket = _samplesPerPacket / _config.Channels;
        long packetIntervalTicks = framesPerPacket * TimeSpan.TicksPerSecond / _config.SampleRate;
        long intervalRemainder = framesPerPacket * TimeSpan.TicksPerSecond % _config.SampleRate;
        long remainderAcc = 0;
        long nextTickTicks = DateTime.UtcNow.Ticks;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                _engine.MixForNetworkSink(Id, _mixBuffer, 0, _samplesPerPacket);
                RtpPacket.WriteHeader(
                    _wireBuffer.AsSpan(0, RtpPacket.HeaderSize),
                    _config.PayloadType,
                    _sequenceNumber,
                    _rtpTimestamp,
                    _ssrc);

                RtpPacket.EncodeFloatsAsL24(
                    _mixBuffer.AsSpan(0, _samplesPerPacket),
                    _wireBuffer.AsSpan(RtpPacket.HeaderSize, _samplesPerPacket * 3));

                await _udp.SendAsync(_wireBuffer, _wireBuffer.Length, _destination);

                _sequenceNumber++;
                _rtpTimestamp += (uint)framesPerPacket;  // RTP clock advances one tick per frame

                // pacing: advance the target by the packet's frame time and sleep
                // for the remainder.
                nextTickTicks += packetIntervalTicks;
                remainderAcc += intervalRemainder;
                if (remainderAcc >= _config.SampleRate)
                {
                    nextTickTicks++;
                    remainderAcc -= _config.SampleRate;
                }
                // Division truncates to whole milliseconds, so sub-millisecond packet times rely
                // on the sleep and catch-up to hold their average rate.
                long delayMs = (nextTickTicks - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerMillisecond;
                if (delayMs > 0)
                {
                    await Task.Delay((int)delayMs, ct);
                }
                else if (delayMs < -packetIntervalTicks * 10L / TimeSpan.TicksPerMillisecond)
                {
                    // overrun by >10 packets: snap forward instead of burst-sending stale frames
                    nextTickTicks = DateTime.UtcNow.Ticks;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "AES67 packet send failed; continuing");
                // Backing off on errors keeps a failing socket from spinning; cancellation during
                // this delay leaves the loop through the while check.
                await Task.Delay(50, ct);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _running = false;
        try
        {
            _cts?.Cancel();
            if (_loop is not null) { try { await _loop; } catch { } }
        }
        catch { }
        // Announcements stop only after the send loop has finished, so receivers never see an
        // announced stream go silent while still being advertised.
        await _sap.DisposeAsync();
        _udp.Dispose();
        _logger.LogInformation("AES67 transmitter stopped: {Name}", _config.Name);
    }
}
