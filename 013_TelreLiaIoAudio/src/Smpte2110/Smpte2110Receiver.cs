using TelreLia.Io.Audio.Aes67;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>
/// One ST 2110-30 RX stream: bind a UDP port, join the multicast group, read L24 RTP, expand to float, pass it
/// through a jitter buffer and hand the released packets back to the owning <see cref="Smpte2110Endpoint"/>,
/// which writes them into the channel bus at the stream's offset.
///
/// The I/O thread is an async <see cref="UdpClient.ReceiveAsync(System.Threading.CancellationToken)"/> loop
/// that decodes each datagram as it arrives.
/// </summary>
internal sealed class Smpte2110Receiver : IAsyncDisposable {
   private readonly Smpte2110Endpoint _owner;
   private readonly ILogger _logger;

   // Each stream owns a slice of the device-wide RX bus; _start0 is the zero-based first channel of that slice.
   private readonly int _channels;
   private readonly int _start0;
   private readonly int _framesPerPacket;

   // The jitter buffer lives as long as the receiver: a retarget resets its held packets but keeps its counters.
   private readonly Smpte2110NetProfile _net;
   private readonly Smpte2110JitterBuffer _jitter;

   // Changed by RetargetAsync, which swaps the socket without rebuilding the receiver.
   private string _multicast;
   private int _port;

   private UdpClient? _udp;
   private CancellationTokenSource? _cts;
   private Task? _loop;

   private uint _lockedSsrc;
   private bool _ssrcLocked;
   private long _lastLockedUtcTicks;

   public long PacketsReceived;
   public long PacketsDropped;
   public long SsrcRelocks;

   public int StreamIndex { get; }
   public int StartChannel1Based { get; }
   public int Channels => _channels;
   public string MulticastAddress => _multicast;
   public int Port => _port;

   /// <summary>Packets that arrived after their slot was already released — a jitter buffer that is
   /// undersized for the path shows up as this climbing.</summary>
   public long PacketsLate => Interlocked.Read(ref _jitter.DroppedLate);

   /// <summary>Packets dropped because the held run outgrew the buffer — the network delivered more
   /// reordering or loss than the configured lead covers.</summary>
   public long PacketsOverflow => Interlocked.Read(ref _jitter.DroppedOverflow);

   /// <summary>Slots held awaiting release; sits near <see cref="JitterTargetPackets"/> on a healthy path.</summary>
   public int JitterDepth => _jitter.Depth;

   /// <summary>The configured lead in packets, 0 when cut-through.</summary>
   public int JitterTargetPackets => _jitter.TargetPackets;

   /// <summary>Scratch for one ingress call's released spans, reused so the UDP hot path does not allocate it.
   /// Walked synchronously before the next enqueue, so it is never aliased.</summary>
   private readonly List<(float[] Samples, int Count, uint Timestamp)> _releaseScratch = new();

   public Smpte2110Receiver(Smpte2110Endpoint owner, int streamIndex, Smpte2110StreamSlice slice,
                            string multicast, int port, int framesPerPacket, double packetTimeMs,
                            Smpte2110NetProfile net, ILogger logger) {
      _owner = owner;
      StreamIndex = streamIndex;
      StartChannel1Based = slice.StartChannel1Based;
      _start0 = slice.StartChannel1Based - 1;
      _channels = slice.Channels;
      _multicast = multicast;
      _port = port;
      _framesPerPacket = framesPerPacket;
      _net = net;
      _logger = logger;
      _jitter = new Smpte2110JitterBuffer(packetTimeMs, net.JitterBufferMs);
   }

   /// <summary>
   /// Start does nothing while a loop exists, so RetargetAsync can restart only because StopAsync
   /// clears _loop first.
   /// </summary>
   public void Start() {
      if (_loop is not null) return;
      BindAndJoin(_multicast, _port);
      _cts = new CancellationTokenSource();
      _loop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
   }

   /// <summary>
   /// Move this stream to a new multicast group and/or port without rebuilding the receiver. Stops the IO
   /// loop, closes the old socket, and binds and joins again on the new address.
   /// </summary>
   public async Task RetargetAsync(string multicast, int port) {
      // Stop before touching the address: the loop reads _udp, and StopAsync waits for the loop to
      // finish.
      await StopAsync();
      _multicast = multicast;
      _port = port;
      // Clearing the lock lets the first valid packet on the new group choose the source.
      _ssrcLocked = false;
      _jitter.Reset();
      Start();
   }

   private void BindAndJoin(string multicast, int port) {
      // IPv4 only, first octet 224–239.
      if (!IPAddress.TryParse(multicast, out var group)
          || group.AddressFamily != AddressFamily.InterNetwork
          || group.GetAddressBytes()[0] < 224 || group.GetAddressBytes()[0] > 239)
         throw new ArgumentException($"'{multicast}' is not a valid IPv4 multicast group.");
      if (port is < 1 or > 65535)
         throw new ArgumentException($"Port {port} is out of range (1–65535).");

      _udp = new UdpClient(AddressFamily.InterNetwork);
      Smpte2110Sockets.Apply(_udp, _net.BindIp, _net.Ttl, _net.Dscp, _net.Loopback);
      Smpte2110Sockets.BindAndJoin(_udp, group, port, _net.BindIp);
      _udp.MulticastLoopback = _net.Loopback;
   }

   private async Task ReceiveLoopAsync(CancellationToken ct) {
      // Sized once for the expected packet; grown only if a larger packet arrives.
      var samples = new float[Math.Max(64, _framesPerPacket * _channels)];
      var sourceFilter = _net.SourceIp;
      // A relock time of zero or less disables relocking, so a foreign SSRC is dropped for as long
      // as the locked one was ever seen. For example, 500 ms gives 5,000,000 ticks.
      var relockTicks = _net.SsrcRelockMs <= 0 ? 0L : _net.SsrcRelockMs * TimeSpan.TicksPerMillisecond;
      while (!ct.IsCancellationRequested) {
         UdpReceiveResult result;
         try {
            result = await _udp!.ReceiveAsync(ct);
         }
         catch (OperationCanceledException) {
            // StopAsync cancels and then disposes the socket, so either exception can end a
            // pending receive.
            break;
         }
         catch (ObjectDisposedException) {
            break;
         }
         catch (SocketException ex) {
            _logger.LogDebug(ex, "ST 2110 RX stream {Index} socket error", StreamIndex);
            // A socket error does not end the stream; only cancellation or disposal does.
            continue;
         }

         var datagram = result.Buffer;
         // The source filter applies only to IPv4 senders; other families pass through.
         if (sourceFilter is not null
             && result.RemoteEndPoint.AddressFamily == AddressFamily.InterNetwork
             && !sourceFilter.Equals(result.RemoteEndPoint.Address)) {
            Interlocked.Increment(ref PacketsDropped);
            continue;
         }
         if (!RtpPacket.TryParseHeader(datagram, out _, out var sequence, out var rtpTimestamp,
                                       out var ssrc, out var payloadOffset)) {
            Interlocked.Increment(ref PacketsDropped);
            continue;
         }

         var now = DateTime.UtcNow.Ticks;
         // The first packet that parses locks the SSRC; until a relock, other sources are counted
         // as dropped.
         if (!_ssrcLocked) {
            _lockedSsrc = ssrc;
            _ssrcLocked = true;
            _lastLockedUtcTicks = now;
         }
         else if (ssrc != _lockedSsrc) {
            // A new SSRC takes over only after the locked one has been silent for relockTicks,
            // because every locked packet refreshes _lastLockedUtcTicks. The jitter buffer is
            // reset because the new source's sequence numbers are unrelated to the old ones.
            if (relockTicks > 0 && now - _lastLockedUtcTicks >= relockTicks) {
               _lockedSsrc = ssrc;
               _lastLockedUtcTicks = now;
               _jitter.Reset();
               Interlocked.Increment(ref SsrcRelocks);
            }
            else {
               Interlocked.Increment(ref PacketsDropped);
               continue;
            }
         }
         else {
            _lastLockedUtcTicks = now;
         }

         var payload = datagram.AsSpan(payloadOffset);
         // Trailing bytes short of a whole 3-byte sample are ignored; for example, 1152 bytes
         // gives 384 samples.
         var sampleCount = payload.Length / Smpte2110Packing.BytesPerL24Sample;
         // An empty payload is counted neither as received nor as dropped.
         if (sampleCount == 0) continue;
         if (samples.Length < sampleCount) samples = new float[sampleCount];
         RtpPacket.DecodeL24AsFloats(payload, samples);
         Interlocked.Increment(ref PacketsReceived);

         // Into the jitter buffer, not straight onto the bus: the network may reorder UDP. The buffer copies
         // the samples, so this scratch array is free for the next packet; only the spans it hands back are
         // written to the bus.
         _releaseScratch.Clear();
         _jitter.Enqueue(sequence, rtpTimestamp, samples.AsSpan(0, sampleCount), _releaseScratch);
         foreach (var (released, releasedCount, _) in _releaseScratch) {
            // For example, 384 samples over 8 channels gives 48 frames. The Max guards against
            // division by zero when the slice has no channels.
            var framesPerChannelInPacket = releasedCount / Math.Max(1, _channels);
            _owner.WriteCaptureSlice(_start0, _channels, released.AsSpan(0, releasedCount),
                                     framesPerChannelInPacket, StreamIndex);
         }
      }
   }

   /// <summary>
   /// The order matters: cancel first, dispose the socket so a blocked ReceiveAsync returns, then
   /// await the loop so nothing touches _udp or the buffer afterwards.
   /// </summary>
   private async Task StopAsync() {
      if (_cts is not null) {
         await _cts.CancelAsync();
         _cts.Dispose();
         _cts = null;
      }
      _udp?.Dispose();
      _udp = null;
      if (_loop is not null) {
         // Whatever the loop threw is discarded; stopping must always complete.
         try { await _loop; } catch { }
         _loop = null;
      }
      // A restart begins from an empty buffer, so packets held from the old group never reach the bus.
      _jitter.Reset();
   }

   public async ValueTask DisposeAsync() => await StopAsync();
}
