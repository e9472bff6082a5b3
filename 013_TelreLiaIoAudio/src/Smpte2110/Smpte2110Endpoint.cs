/*
 * Runs an uncompressed ST 2110-30 multicast audio endpoint that can send, receive, or do both.
 * OpenAsync creates or fetches a mixer and sizes one-packet interleaved buffers from the resolved
 * packing plan. It then starts a sender and a receiver for each plan slice, plus a TX loop that
 * reads the mix every packet interval and hands the same buffer and RTP timestamp to every sender.
 * Received slices enter through WriteCaptureSlice, which assembles them under a lock into one
 * shared bank. That bank is copied out to the registered taps once every slice has arrived or a
 * timeout passes. CloseAsync stops the loop first, then disposes the senders and receivers.
 */
using System.Net;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Mixing;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>
/// SMPTE ST 2110-30 uncompressed multicast audio endpoint. Splits the channels into one or more
/// RTP streams according to the packing plan, transmits the mixer output on every TX stream and
/// gathers the received RX streams into one capture bank that is delivered to the taps.
/// </summary>
public sealed class Smpte2110Endpoint : EndpointBase, IAudioCaptureEndpoint, IAudioPlaybackEndpoint
{
    public const string ProviderTypeName = "smpte2110";
    public const string DefaultTxGroup = "239.30.1.1";
    public const string DefaultRxGroup = "239.30.2.1";
    public const int DefaultPort = 5004;
    /// <summary>
    /// Also the upper bound applied to the requested channel count in the constructor.
    /// </summary>
    public const int DefaultChannels = 64;

    private readonly AudioEngine _engine;
    private readonly IAudioMixerRegistry? _mixerRegistry;
    private readonly ILogger<Smpte2110Endpoint> _logger;
    private readonly Smpte2110EndpointOptions _options;
    /// <summary>
    /// Registered capture taps; every read or change happens under _tapLock.
    /// </summary>
    private readonly List<Tap> _taps = new();
    private readonly object _tapLock = new();
    /// <summary>
    /// Guards _rxBank, _rxSeen and _rxBankStartedTicks, which several receive streams may write
    /// into concurrently.
    /// </summary>
    private readonly object _rxLock = new();

    private IAudioMixer? _mixer;
    /// <summary>
    /// Empty until OpenAsync and reset to empty by CloseAsync, so the close and health loops simply
    /// do nothing when not open.
    /// </summary>
    private Smpte2110Sender[] _senders = Array.Empty<Smpte2110Sender>();
    private Smpte2110Receiver[] _receivers = Array.Empty<Smpte2110Receiver>();
    private CancellationTokenSource? _cts;
    private Task? _txLoop;
    /// <summary>
    /// One packet of interleaved samples across all Channels, allocated in OpenAsync and reused on
    /// every TX tick.
    /// </summary>
    private float[] _txBuffer;
    /// <summary>
    /// Capture bank holding one packet of interleaved frames for all channels, filled slice by
    /// slice.
    /// </summary>
    private float[] _rxBank;
    /// <summary>
    /// One arrival flag per stream index for the bank currently being assembled.
    /// </summary>
    private bool[] _rxSeen;
    /// <summary>
    /// Decaying peak shared by the TX and RX paths: each packet stores the larger of its own peak
    /// and 90% of the previous value.
    /// </summary>
    private float _peak;
    private long _framesMixed;
    private long _framesCaptured;
    /// <summary>
    /// Time the first slice of the current bank arrived; zero means no bank is in progress.
    /// </summary>
    private long _rxBankStartedTicks;
    private readonly Smpte2110NetProfile _net;

    public override EndpointKind Kind => EndpointKind.Ip;
    public override EndpointDirection Direction => EndpointDirection.Bidirectional;
    public override string ProviderType => ProviderTypeName;
    public string DeviceName { get; }
    /// <summary>
    /// Fixed by the packing constant, not by the options.
    /// </summary>
    public int SampleRate => Smpte2110Packing.SampleRateHz;
    public int Channels { get; }
    public float PeakLevel => _peak;
    public IAudioMixer? Mixer => _mixer;
    public Smpte2110PackingPlan Plan { get; }
    public bool TxEnabled => _options.TxEnabled;
    public bool RxEnabled => _options.RxEnabled;
    public IReadOnlyList<Smpte2110StreamInfo> TxStreams { get; private set; } = Array.Empty<Smpte2110StreamInfo>();
    public IReadOnlyList<Smpte2110StreamInfo> RxStreams { get; private set; } = Array.Empty<Smpte2110StreamInfo>();

    /// <summary>NIC / unicast bind address (0.0.0.0 = any interface).</summary>
    public string BindAddress => _net.BindAddress;
    /// <summary>Multicast Time-to-Live applied to TX traffic.</summary>
    public int Ttl => _net.Ttl;
    /// <summary>DSCP marking (0–63) applied to TX UDP traffic (0 = off).</summary>
    public int Dscp => _net.Dscp;
    /// <summary>RX jitter buffer: ms of audio held before playout.</summary>
    public double JitterBufferMs => _net.JitterBufferMs;
    /// <summary>SSRC change window (ms) before a hard re-lock.</summary>
    public int SsrcRelockMs => _net.SsrcRelockMs;
    /// <summary>Optional RTP source IP:port filter (empty = accept any sender).</summary>
    public string SourceFilter => _net.SourceFilter;
    /// <summary>True if SAP/SDP announce/discovery is enabled.</summary>
    public bool SapEnabled => _net.SapEnabled;
    /// <summary>True if multicast loopback is enabled (required for same-host A/B).</summary>
    public bool MulticastLoopback => _net.Loopback;

    /// <param name="name">Endpoint display / routing name.</param>
    /// <param name="engine">Audio engine (TX mixes into the local sink via MixIntoLocalSink).</param>
    /// <param name="options">Channel count + packing/stream/multicast options.</param>
    public Smpte2110Endpoint(
        string name,
        AudioEngine engine,
        Smpte2110EndpointOptions options,
        ILogger<Smpte2110Endpoint> logger,
        IAudioMixerRegistry? mixerRegistry = null) : base(name)
    {
        _engine = engine;
        _mixerRegistry = mixerRegistry;
        _logger = logger;
        _options = options;
        _net = Smpte2110NetProfile.From(options);
        // For example, 0 requested channels becomes 1 and 128 becomes 64.
        Channels = Math.Clamp(options.Channels, 1, DefaultChannels);
        // The plan supplies the stream slices, stream count, frames per packet, packet time and
        // effective level used everywhere below.
        Plan = Smpte2110Packing.Resolve(Channels, options.Level, options.ChannelsPerStream,
            options.PacketTimeMs, options.JumboFrames);
        // For example "16×16 ST 2110-30" followed by the resolved level.
        DeviceName = $"{Channels}×{Channels} ST 2110-30 {Plan.Level}";
        // The level, channels per stream and packet time are taken from the resolved plan rather
        // than the raw options, so Config shows the effective values.
        Config = new Dictionary<string, object?>
        {
            ["channels"] = Channels, ["level"] = Plan.Level.ToString(),
            ["channelsPerStream"] = Plan.ChannelsPerStream, ["packetTimeMs"] = Plan.PacketTimeMs,
            ["jumboFrames"] = options.JumboFrames,
            ["txMulticastBase"] = options.TxMulticastBase, ["rxMulticastBase"] = options.RxMulticastBase,
            ["port"] = options.Port, ["portStride"] = options.PortStride,
            ["txEnabled"] = options.TxEnabled, ["rxEnabled"] = options.RxEnabled,
            ["bindAddress"] = _net.BindAddress, ["ttl"] = _net.Ttl, ["dscp"] = _net.Dscp,
            ["jitterBufferMs"] = _net.JitterBufferMs, ["ssrcRelockMs"] = _net.SsrcRelockMs,
            ["sourceFilter"] = _net.SourceFilter, ["sapEnabled"] = _net.SapEnabled,
            ["multicastLoopback"] = _net.Loopback, ["ptpDomain"] = options.PtpDomain,
        };
    }

    /// <summary>
    /// The callback receives the assembled capture bank and its sample count. It runs on the thread
    /// that completes a bank, while _rxLock is held. Disposing the returned tap unregisters it.
    /// </summary>
    public IDisposable AddTap(Action<float[], int> onSamples)
    {
        var tap = new Tap(this, onSamples);
        lock (_tapLock) _taps.Add(tap);
        return tap;
    }

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // A repeated open is a no-op.
        if (IsOpen) return;
        var format = new AudioFormat(SampleRate, Channels, 32);
        // With a registry the mixer is looked up or created by the endpoint Id; otherwise a
        // private mixer is built.
        _mixer = _mixerRegistry != null
            ? _mixerRegistry.GetOrCreate(Id, format, null, null)
            : new AudioMixer(Id, format, null, null, null);
        // Only a concrete AudioMixer is bound to the engine.
        if (_mixer is AudioMixer mixer)
            mixer.BindAudioEngine(_engine);
        var originator = ResolveOriginator();
        var framesPerPacket = Plan.FramesPerPacket;
        // For example, 48 frames per packet × 64 channels gives buffers of 3072 floats.
        var samplesPerPacket = framesPerPacket * Channels;
        _txBuffer = new float[samplesPerPacket];
        _rxBank = new float[samplesPerPacket];
        // At least one flag, so the arrival checks in WriteCaptureSlice always have an array to
        // scan.
        _rxSeen = new bool[Math.Max(1, Plan.StreamCount)];

        if (_options.TxEnabled)
        {
            _senders = new Smpte2110Sender[Plan.StreamCount];
            var txInfo = new Smpte2110StreamInfo[Plan.StreamCount];
            for (var i = 0; i < Plan.StreamCount; i++)
            {
                var slice = Plan.Streams[i];
                // Each stream gets its own group derived from the base address and the stream
                // index.
                var multicast = Smpte2110Packing.MulticastForStream(_options.TxMulticastBase, i);
                var port = Smpte2110Packing.PortForStream(_options.Port, i, _options.PortStride);
                // The label uses 1-based channel numbers: a slice starting at channel 9 with 8
                // channels reads "TX 9-16".
                var label = $"{Name} TX {slice.StartChannel1Based}-{slice.StartChannel1Based + slice.Channels - 1}";
                // Every sender shares the same frames per packet, packet time, originator, PTP
                // domain and network profile; only the slice, address and port differ.
                var sender = new Smpte2110Sender(i, slice, multicast, port, _options.PayloadType,
                    framesPerPacket, Plan.PacketTimeMs, label, originator,
                    _options.PtpDomain, _net, _logger);
                sender.Start();
                _senders[i] = sender;
                txInfo[i] = new Smpte2110StreamInfo(i, slice.StartChannel1Based, slice.Channels,
                    multicast, port, sender.Sdp);
            }
            // Published only after every sender has started.
            TxStreams = txInfo;
        }

        if (_options.RxEnabled)
        {
            _receivers = new Smpte2110Receiver[Plan.StreamCount];
            var rxInfo = new Smpte2110StreamInfo[Plan.StreamCount];
            for (var i = 0; i < Plan.StreamCount; i++)
            {
                var slice = Plan.Streams[i];
                // RX uses the same slice layout and port scheme as TX, but starts from the RX
                // multicast base.
                var multicast = Smpte2110Packing.MulticastForStream(_options.RxMulticastBase, i);
                var port = Smpte2110Packing.PortForStream(_options.Port, i, _options.PortStride);
                // The receiver is handed this endpoint together with its slice.
                var receiver = new Smpte2110Receiver(this, i, slice, multicast, port,
                    framesPerPacket, Plan.PacketTimeMs, _net, _logger);
                receiver.Start();
                _receivers[i] = receiver;
                // No SDP is known for a receive stream until ApplyReceiverSdpAsync supplies one.
                rxInfo[i] = new Smpte2110StreamInfo(i, slice.StartChannel1Based, slice.Channels, multicast, port, Sdp: null);
            }
            RxStreams = rxInfo;
        }

        // The TX loop runs only when TX is enabled; receive work lives in the receivers started
        // above.
        if (_options.TxEnabled)
        {
            _cts = new CancellationTokenSource();
            _txLoop = Task.Run(() => TxLoopAsync(_cts.Token), _cts.Token);
        }
        IsOpen = true;
        SetHealth(EndpointHealth.Healthy(Describe()));
        _logger.LogInformation(
            "ST 2110 I/O started: {Name} {Ch}ch {Level} {Streams} stream(s) ptime={Ptime}ms tx={Tx} rx={Rx}",
            Name, Channels, Plan.Level, Plan.StreamCount, Plan.PacketTimeMs, _options.TxEnabled, _options.RxEnabled);
        // Every step above is synchronous; this line only satisfies the async signature.
        await Task.CompletedTask;
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        if (_cts != null)
        {
            // Cancel first so the TX loop stops calling senders before they are disposed below.
            await _cts.CancelAsync();
            _cts.Dispose();
            _cts = null;
        }
        if (_txLoop != null)
        {
            // Waits at most 2 seconds; a timeout or any fault from the loop is swallowed and the
            // task is dropped.
            try { await _txLoop.WaitAsync(TimeSpan.FromSeconds(2), ct); } catch { /* cancelled / stopping */ }
            _txLoop = null;
        }
        // Each sender is disposed even if an earlier one throws.
        foreach (var sender in _senders)
        {
            try { await sender.DisposeAsync(); } catch { /* dispose noise */ }
        }
        // Resetting to empty arrays makes a second CloseAsync harmless and empties the health
        // sums.
        _senders = Array.Empty<Smpte2110Sender>();
        foreach (var receiver in _receivers)
        {
            try { await receiver.DisposeAsync(); } catch { /* dispose noise */ }
        }
        _receivers = Array.Empty<Smpte2110Receiver>();
        TxStreams = Array.Empty<Smpte2110StreamInfo>();
        RxStreams = Array.Empty<Smpte2110StreamInfo>();
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
    }

    /// <summary>
    /// Disposal is the same as closing.
    /// </summary>
    public override async ValueTask DisposeAsync() => await CloseAsync();

    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // When not open, the last stored Health is returned unchanged.
        if (IsOpen)
        {
            var health = EndpointHealth.Healthy(Describe());
            health.Metrics["channels"] = Channels;
            health.Metrics["streams"] = Plan.StreamCount;
            health.Metrics["packetTimeMs"] = Plan.PacketTimeMs;
            // The counters are written from the TX and capture threads, so they are read
            // atomically.
            health.Metrics["framesMixed"] = Interlocked.Read(ref _framesMixed);
            health.Metrics["framesCaptured"] = Interlocked.Read(ref _framesCaptured);
            health.Metrics["peakLevel"] = MathF.Round(_peak, 4);
            var totalReceived = 0L;
            var totalDropped = 0L;
            var totalLate = 0L;
            var totalOverflow = 0L;
            var totalRelocks = 0L;
            var jitterDepth = 0;
            // Totals are summed over every receive stream; with RX disabled they all stay zero.
            foreach (var receiver in _receivers)
            {
                totalReceived += Interlocked.Read(ref receiver.PacketsReceived);
                totalDropped += Interlocked.Read(ref receiver.PacketsDropped);
                totalLate += receiver.PacketsLate;
                totalOverflow += receiver.PacketsOverflow;
                totalRelocks += Interlocked.Read(ref receiver.SsrcRelocks);
                // Reported as the sum of the per-stream jitter depths.
                jitterDepth += receiver.JitterDepth;
            }
            health.Metrics["packetsReceived"] = totalReceived;
            health.Metrics["packetsDropped"] = totalDropped;
            health.Metrics["packetsLate"] = totalLate;
            health.Metrics["packetsOverflow"] = totalOverflow;
            health.Metrics["ssrcRelocks"] = totalRelocks;
            health.Metrics["jitterDepth"] = jitterDepth;
            health.Metrics["jitterBufferMs"] = _net.JitterBufferMs;
            health.Metrics["ttl"] = _net.Ttl;
            health.Metrics["dscp"] = _net.Dscp;
            // The tap count is read under the same lock that AddTap and Tap.Dispose use.
            lock (_tapLock) health.Metrics["activeTaps"] = _taps.Count;
            SetHealth(health);
        }
        return Task.FromResult(Health);
    }

    /// <summary>Combined SDP for every TX stream, joined with CRLF.</summary>
    public string CombinedTxSdp() => string.Join("\r\n", _senders.Select(s => s.Sdp));

    /// <summary>
    /// Per-stream SDP text for the TX stream at the given [0..Plan.StreamCount) index, or null
    /// if index is out of range.
    /// </summary>
    public string? SdpForTxStream(int index)
        => index >= 0 && index < _senders.Length ? _senders[index].Sdp : null;

    /// <summary>
    /// Re-target an RX stream to a sender described by SDP text — see Smpte2110Receiver.RetargetAsync.
    /// </summary>
    public async Task ApplyReceiverSdpAsync(int streamIndex, string sdp, CancellationToken ct = default)
    {
        // Index must lie in [0, number of receivers); with RX disabled, any index throws.
        if (streamIndex < 0 || streamIndex >= _receivers.Length)
            throw new ArgumentOutOfRangeException(nameof(streamIndex));
        if (!Smpte2110SdpBuilder.TryParse(sdp, out var parsed))
            throw new ArgumentException("SDP is not a usable ST 2110-30 audio description.");

        // The receiver is retargeted before RxStreams changes, so a failed retarget leaves the
        // published info untouched.
        await _receivers[streamIndex].RetargetAsync(parsed.MulticastAddress, parsed.Port);
        var slice = Plan.Streams[streamIndex];
        // A new array replaces the old one rather than changing it, so readers holding the old
        // list keep a consistent snapshot; only the address, port and SDP change.
        var refreshed = RxStreams.ToArray();
        refreshed[streamIndex] = new Smpte2110StreamInfo(streamIndex, slice.StartChannel1Based, slice.Channels,
            parsed.MulticastAddress, parsed.Port, Sdp: sdp);
        RxStreams = refreshed;
    }

    /// <summary>
    /// start0 is the zero-based first bank channel of this stream and width is its channel count.
    /// For example, with 16 channels, width 8 and start0 8, stream sample (frame 2, channel 3) at
    /// index 2×8+3 = 19 lands at bank index 2×16+8+3 = 43.
    /// </summary>
    internal void WriteCaptureSlice(int start0, int width, ReadOnlySpan<float> interleavedStream, int frames, int streamIndex)
    {
        lock (_rxLock)
        {
            var channels = Channels;
            var capacityFrames = _rxBank.Length / Math.Max(1, channels);
            // Frames beyond one packet's capacity are dropped.
            var framesToWrite = Math.Min(frames, capacityFrames);
            for (var i = 0; i < framesToWrite; i++)
            {
                var streamFrameStart = i * width;
                var bankFrameStart = i * channels + start0;
                for (var ch = 0; ch < width; ch++)
                {
                    // Stops the current frame's copy once either the bank or the source span would
                    // be overrun.
                    if (bankFrameStart + ch >= _rxBank.Length || streamFrameStart + ch >= interleavedStream.Length)
                        break;
                    _rxBank[bankFrameStart + ch] = interleavedStream[streamFrameStart + ch];
                }
            }
            var nowTicks = DateTime.UtcNow.Ticks;
            // The unsigned cast rejects negative and too-large indices in one comparison; such
            // data still lands in the bank but marks nothing.
            if ((uint)streamIndex < (uint)_rxSeen.Length)
            {
                var wasEmpty = true;
                for (var i = 0; i < _rxSeen.Length; i++)
                    if (_rxSeen[i]) { wasEmpty = false; break; }
                // The first slice of a new bank starts the flush timer. A repeat from an
                // already-seen stream just overwrites its channels.
                if (wasEmpty) _rxBankStartedTicks = nowTicks;
                _rxSeen[streamIndex] = true;
            }
            var allArrived = true;
            for (var i = 0; i < _rxSeen.Length; i++)
                if (!_rxSeen[i]) { allArrived = false; break; }
            // A single missing slice shouldn't hold back the whole bank forever. Flush after the larger
            // of 2× the packet time and the jitter buffer — the missing channels stay silent.
            var flushTimeoutMs = Math.Max(Plan.PacketTimeMs * 2.0, Math.Max(_net.JitterBufferMs, Plan.PacketTimeMs));
            // The timeout is checked only when a slice arrives, so a stalled bank is flushed by
            // the next incoming packet rather than by a timer.
            var allNotSeenForTooLong = !allArrived
                                       && _rxBankStartedTicks > 0
                                       && (nowTicks - _rxBankStartedTicks) >= (long)(flushTimeoutMs * TimeSpan.TicksPerMillisecond);
            if (allArrived || allNotSeenForTooLong)
            {
                // Taps get their own copy while the bank is cleared, so channels missing from the
                // next bank read as silence.
                var bankCopy = new float[_rxBank.Length];
                Array.Copy(_rxBank, bankCopy, _rxBank.Length);
                Array.Clear(_rxSeen);
                Array.Clear(_rxBank);
                _rxBankStartedTicks = 0;
                // Delivery happens while _rxLock is still held.
                DeliverTaps(bankCopy, bankCopy.Length);
            }
        }
    }

    private async Task TxLoopAsync(CancellationToken ct)
    {
        // For example, 1 ms gives 10,000 ticks and 0.125 ms gives 1,250 ticks.
        var packetIntervalTicks = (long)(TimeSpan.TicksPerSecond * (Plan.PacketTimeMs / 1000.0));
        // Each tick is scheduled from this absolute start plus whole intervals, so per-iteration
        // delays do not add up as drift.
        var nextTick = DateTime.UtcNow.Ticks;
        // The RTP timestamp starts at zero, advances by frames per packet, and wraps as a uint.
        uint rtpTs = 0;
        var framesPerPacket = Plan.FramesPerPacket;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Clearing first means a missing mixer sends silence.
                Array.Clear(_txBuffer);
                _mixer?.ReadFromPipeline(_txBuffer, 0, _txBuffer.Length);
                // The same buffer is then passed to the engine's local sink; the peak below is
                // measured after this call.
                _engine.MixIntoLocalSink(Id, _txBuffer, 0, _txBuffer.Length, Channels);
                var peak = 0f;
                for (var i = 0; i < _txBuffer.Length; i++)
                {
                    var a = Math.Abs(_txBuffer[i]);
                    if (a > peak) peak = a;
                }
                // For example, a previous peak of 0.5 and a current peak of 0.2 store max(0.2,
                // 0.45) = 0.45.
                _peak = Math.Max(peak, _peak * 0.9f);
                Interlocked.Add(ref _framesMixed, framesPerPacket);
                var mix = _txBuffer;
                // Every sender receives the whole interleaved buffer, the total channel count and
                // the same timestamp.
                foreach (var sender in _senders)
                    await sender.SendAsync(mix, Channels, rtpTs, ct);
                rtpTs += (uint)framesPerPacket;

                nextTick += packetIntervalTicks;
                // Whole milliseconds only: the loop sleeps only when at least 1 ms ahead, so
                // sub-millisecond packet times send back-to-back until the schedule gets a full
                // millisecond ahead.
                var waitMs = (nextTick - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerMillisecond;
                if (waitMs > 0)
                    await Task.Delay((int)waitMs, ct);
                else if (waitMs < -packetIntervalTicks / TimeSpan.TicksPerMillisecond * 10)
                    nextTick = DateTime.UtcNow.Ticks; // far behind; resync rather than burst
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Other failures are logged at debug level and retried after 50 ms; cancellation
                // during that pause ends the loop.
                _logger.LogDebug(ex, "ST 2110 TX tick failed; continuing");
                try { await Task.Delay(50, ct); } catch { break; }
            }
        }
    }

    /// <summary>
    /// Measures the peak over the whole bank and counts frames as count / Channels, for example
    /// 3072 / 64 = 48.
    /// </summary>
    private void DeliverTaps(float[] samples, int count)
    {
        var peak = 0f;
        for (var i = 0; i < count; i++)
        {
            var a = Math.Abs(samples[i]);
            if (a > peak) peak = a;
        }
        _peak = Math.Max(peak, _peak * 0.9f);
        Interlocked.Add(ref _framesCaptured, count / Math.Max(1, Channels));
        Tap[] taps;
        // A snapshot lets callbacks run outside _tapLock, so a tap can dispose itself during
        // delivery.
        lock (_tapLock) taps = _taps.ToArray();
        foreach (var tap in taps)
        {
            // An exception from one tap does not stop delivery to the rest.
            try { tap.Deliver(samples, count); } catch { /* tap callback isolated */ }
        }
    }

    private string Describe()
    {
        var mode = (_options.TxEnabled, _options.RxEnabled) switch
        {
            (true, true) => "TX+RX",
            (true, false) => "TX", (false, true) => "RX", _ => "idle",
        };
        // For example "TX+RX 64ch ST 2110-30 <level> · 8×8ch @ 1 ms".
        return $"{mode} {Channels}ch ST 2110-30 {Plan.Level} · {Plan.StreamCount}×{Plan.ChannelsPerStream}ch @ {Plan.PacketTimeMs} ms";
    }

    /// <summary>
    /// Originator address for SDP: the endpoint's bind address when set, otherwise the detected
    /// LAN IPv4, falling back to loopback.
    /// </summary>
    private IPAddress ResolveOriginator()
    {
        var bind = _net.BindIp;
        if (!IPAddress.Any.Equals(bind))
            return bind;
        var detected = NetworkSpeakerService.TryDetectLanIPv4();
        // Falls back to loopback when detection returns null or a string that does not parse.
        return detected != null && IPAddress.TryParse(detected, out var unicast) ? unicast : IPAddress.Loopback;
    }

    private sealed class Tap : IDisposable
    {
        private readonly Smpte2110Endpoint _owner;
        private readonly Action<float[], int> _onSamples;
        /// <summary>
        /// Volatile, so a tap disposed after a delivery snapshot was taken still skips the
        /// callback.
        /// </summary>
        private volatile bool _disposed;

        public Tap(Smpte2110Endpoint owner, Action<float[], int> onSamples)
        {
            _owner = owner;
            _onSamples = onSamples;
        }

        public void Deliver(float[] samples, int count)
        {
            if (_disposed) return;
            _onSamples(samples, count);
        }

        /// <summary>
        /// Repeated disposal is harmless; removing an absent tap does nothing.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            lock (_owner._tapLock) _owner._taps.Remove(this);
        }
    }
}

/// <summary>
/// Build options for <see cref="Smpte2110Endpoint"/>.
/// </summary>
public sealed class Smpte2110EndpointOptions
{
    /// <summary>
    /// Values outside 1–64 are clamped by the endpoint.
    /// </summary>
    public int Channels { get; init; } = Smpte2110Endpoint.DefaultChannels;
    public bool TxEnabled { get; init; } = true;
    public bool RxEnabled { get; init; } = true;
    public string TxMulticastBase { get; init; } = Smpte2110Endpoint.DefaultTxGroup;
    public string RxMulticastBase { get; init; } = Smpte2110Endpoint.DefaultRxGroup;
    public int Port { get; init; } = Smpte2110Endpoint.DefaultPort;
    /// <summary>
    /// Used with Port and the stream index to derive each stream's port.
    /// </summary>
    public int PortStride { get; init; } = 2;
    /// <summary>
    /// 97 falls in the RTP dynamic payload range 96–127.
    /// </summary>
    public byte PayloadType { get; init; } = 97;
    /// <summary>ST 2110-30 conformance level.</summary>
    public Smpte2110ConformanceLevel Level { get; init; }
    /// <summary>Explicit per-stream channel cap override (must be ≤ 8 for ST 2110-30 A/B).</summary>
    public int? ChannelsPerStream { get; init; }
    /// <summary>1, 0.333, 0.125 ms. Null = level default.</summary>
    public double? PacketTimeMs { get; init; }
    /// <summary>
    /// Passed to packing resolution together with Level, ChannelsPerStream and PacketTimeMs.
    /// </summary>
    public bool JumboFrames { get; init; }
    /// <summary>
    /// Passed to every sender and echoed in the endpoint Config.
    /// </summary>
    public int PtpDomain { get; init; }
    /// <summary>NIC / unicast bind address (empty or 0.0.0.0 = any interface).</summary>
    public string BindAddress { get; init; } = "0.0.0.0";
    /// <summary>Multicast Time-to-Live for TX traffic (1–255).</summary>
    public int Ttl { get; init; } = Smpte2110Sockets.DefaultTtl;
    /// <summary>DSCP marking (0–63, EF = 46) applied to TX UDP traffic; 0 disables.</summary>
    public int Dscp { get; init; } = Smpte2110Sockets.DefaultDscp;
    /// <summary>RX jitter buffer depth in ms (default 4 ms).</summary>
    public double JitterBufferMs { get; init; } = 4.0;
    /// <summary>SSRC change window (ms) before a hard re-lock.</summary>
    public int SsrcRelockMs { get; init; } = 400;
    /// <summary>Optional RTP source IP:port filter (empty = accept any sender).</summary>
    public string SourceFilter { get; init; } = "";
    /// <summary>Enable SAP/SDP announce and discovery.</summary>
    public bool SapEnabled { get; init; } = true;
    /// <summary>Multicast loopback enable (required for same-host A/B and validation tools).</summary>
    public bool MulticastLoopback { get; init; } = true;
}

/// <summary>Per-stream metadata exposed through TxStreams / RxStreams.</summary>
public sealed record Smpte2110StreamInfo(int Index, int StartChannel, int Channels, string Multicast, int Port, string? Sdp);
