using TelreLia.Core.Endpoints;

using Microsoft.Extensions.Logging;

using System.Net;
using System.Net.Sockets;

namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// Receive-side AES67 endpoint: joins a multicast group, parses RTP packets with
/// L24 payload, and fans the decoded float samples out to in-process taps.
///
/// The first packet's SSRC locks the stream; later packets with a different SSRC
/// are dropped and counted. The last sequence number is reported as a metric;
/// there is no loss concealment, the receiver just forwards what arrives.
/// </summary>
public sealed class Aes67InputEndpoint : EndpointBase, IAudioCaptureEndpoint
{
    private readonly ILogger<Aes67InputEndpoint> _logger;
    private readonly string _multicastGroup;
    private readonly int _port;
    private readonly int _sampleRate;
    private readonly int _channels;

    /// <summary>
    /// These three are created together in OpenAsync and cleared together in CloseAsync.
    /// </summary>
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;

    private long _packetsReceived;
    private long _packetsDropped;
    /// <summary>
    /// Written only by the receive loop; CloseAsync resets the lock flag so a reopen will lock onto
    /// a new sender.
    /// </summary>
    private uint _lockedSsrc;
    private bool _ssrcLocked;
    private ushort _lastSequence;
    /// <summary>
    /// Written by the receive loop and read by other threads without a lock; readers may see a
    /// slightly stale value.
    /// </summary>
    private float _peak;

    public override EndpointKind Kind => EndpointKind.AudioNetwork;
    public override EndpointDirection Direction => EndpointDirection.Input;
    public override string ProviderType => "aes67-in";
    public int SampleRate => _sampleRate;
    public int Channels => _channels;

    public float PeakLevel => _peak;

    public Aes67InputEndpoint(string name, string multicastGroup, int port, int sampleRate, int channels, ILogger<Aes67InputEndpoint> logger) : base(name)
    {
        _logger = logger;
        _multicastGroup = multicastGroup;
        _port = port;
        _sampleRate = sampleRate;
        _channels = channels;
    }

    /// <summary>
    /// Taps are called from the receive loop thread, which works from a snapshot taken under this
    /// lock.
    /// </summary>
    private readonly List<Tap> _taps = new();
    private readonly object _tapLock = new();

    /// <summary>
    /// Register a callback that fires with each batch of decoded samples. Multiple
    /// taps are supported. The returned <see cref="IDisposable"/> removes
    /// the tap; dispose it before destroying whatever the callback writes to.
    /// </summary>
    public IDisposable AddTap(Action<float[], int> onSamples)
    {
        var tap = new Tap(this, onSamples);
        lock (_tapLock)
        {
            _taps.Add(tap);
        }
        return tap;
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen) return Task.CompletedTask;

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

        // The port is reused, so several inputs on one host can bind the same port; each applies
        // its own SSRC lock.
        _udp = new UdpClient(AddressFamily.InterNetwork);
        // Reuse the port so multiple AES67 inputs can share a host.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
        _udp.JoinMulticastGroup(group);

        _cts = new CancellationTokenSource();
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));

        IsOpen = true;
        SetHealth(EndpointHealth.Healthy($"Listening on {_multicastGroup}:{_port} ({_sampleRate / 1000} kHz, {_channels} ch)"));
        _logger.LogInformation(
            "AES67 input started: {Name} ← {Group}:{Port}",
            Name, _multicastGroup, _port);
        return Task.CompletedTask;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // The initial size only; the buffer is replaced with a larger one if a packet carries more
        // samples.
        const int BufferSize = 2048;  // ample for MTU-sized frames + headers
        float[] samples = new float[BufferSize];

        while (!ct.IsCancellationRequested)
        {
            byte[] packet;
            try
            {
                var result = await _udp!.ReceiveAsync(ct);
                packet = result.Buffer;
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                // Transient socket errors (e.g. ICMP unreachable) land here; ignore
                // and keep the loop alive.
                _logger.LogDebug(ex, "AES67 receive error; continuing");
                continue;
            }

            // Malformed or non-version-2 packets count as dropped, as do packets from a foreign
            // SSRC.
            if (!RtpPacket.TryParseHeader(packet, out _, out var seq, out _, out var ssrc, out var payloadOffset))
            {
                Interlocked.Increment(ref _packetsDropped);
                continue;
            }

            // Lock to the first SSRC this listener sees; ignore strangers so a
            // stream can't stutter because two senders hit the same port.
            if (!_ssrcLocked)
            {
                _lockedSsrc = ssrc;
                _ssrcLocked = true;
            }
            else if (ssrc != _lockedSsrc)
            {
                Interlocked.Increment(ref _packetsDropped);
                continue;
            }

            // Packets are not reordered and gaps are not detected; only the last sequence number
            // is kept, for the metric.
            _lastSequence = seq;
            Interlocked.Increment(ref _packetsReceived);

            var payload = packet.AsSpan(payloadOffset);
            // The count is of interleaved samples across all channels, not of per-channel frames;
            // for example 288 bytes give 96 samples.
            int sampleCount = payload.Length / 3;  // L24: every 3 bytes is one sample
            if (sampleCount == 0) continue;

            // The buffer grows and never shrinks. A tap must copy any data it keeps, because the
            // same array is overwritten by the next packet.
            if (samples.Length < sampleCount) samples = new float[sampleCount];
            RtpPacket.DecodeL24AsFloats(payload, samples);

            // Update peak meter with decay.
            float frameMax = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                float s = Math.Abs(samples[i]);
                if (s > frameMax) frameMax = s;
            }
            // Each packet keeps 90% of the previous peak, so a silent stream falls to about 0.35
            // of its peak after 10 packets.
            _peak = Math.Max(frameMax, _peak * 0.9f);

            Tap[] snapshot;
            lock (_tapLock) snapshot = _taps.ToArray();
            foreach (var tap in snapshot)
            {
                // The callback runs on the receive loop thread, so a slow tap delays all packets
                // behind it.
                try { tap.Deliver(samples, sampleCount); }
                catch { /* taps are best-effort; one bad callback shouldn't kill the loop */ }
            }
        }
    }

    /// <summary>
    /// One registered subscriber. Disposing marks the tap inert and unregisters it
    /// from the endpoint, so no further callbacks start.
    /// </summary>
    private sealed class Tap : IDisposable
    {
        private readonly Aes67InputEndpoint _owner;
        private readonly Action<float[], int> _onSamples;
        private volatile bool _disposed;

        public Tap(Aes67InputEndpoint owner, Action<float[], int> onSamples)
            => (_owner, _onSamples) = (owner, onSamples);

        public void Deliver(float[] samples, int count)
        {
            // A delivery that had already passed this check can still be running when Dispose
            // returns.
            if (_disposed) return;
            _onSamples(samples, count);
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_owner._tapLock) _owner._taps.Remove(this);
        }
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        if (_cts is not null)
        {
            // Cancelling and then disposing the socket both stop the receive loop; the await below
            // waits for it to finish.
            await _cts.CancelAsync();
            _cts.Dispose();
            _cts = null;
        }
        _udp?.Dispose();
        _udp = null;
        if (_receiveLoop is not null)
        {
            try { await _receiveLoop; } catch { /* ignore */ }
            _receiveLoop = null;
        }
        // The packet counters are not reset, so the health metrics keep accumulating across a
        // reopen.
        _ssrcLocked = false;
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
    }

    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        if (IsOpen)
        {
            // The metrics dictionary is updated in place on the current health object, then set
            // again.
            var h = Health;
            h.Metrics["packetsReceived"] = Interlocked.Read(in _packetsReceived);
            h.Metrics["packetsDropped"] = Interlocked.Read(in _packetsDropped);
            h.Metrics["peakLevel"] = MathF.Round(_peak, 4);
            h.Metrics["lastSequence"] = (int)_lastSequence;
            lock (_tapLock) h.Metrics["activeTaps"] = _taps.Count;
            SetHealth(h);
        }
        return Task.FromResult(Health);
    }

    public override async ValueTask DisposeAsync() => await CloseAsync();
}
