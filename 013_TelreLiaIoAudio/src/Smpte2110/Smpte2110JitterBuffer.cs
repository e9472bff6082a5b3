namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>
/// Per-stream RTP reorder buffer. Packets are held by sequence number until the configured lead has built up,
/// then released strictly in sequence order. A zero lead is cut-through: every packet is released at once.
/// </summary>
internal sealed class Smpte2110JitterBuffer {
   private readonly int _target;
   private readonly int _capacity;
   private bool _primed;
   private ushort _next;
   private bool _haveNext;

   public long Released;
   public long DroppedLate;
   public long DroppedOverflow;

   private readonly Dictionary<ushort, Slot> _held = new();
   private readonly object _gate = new();

   public Smpte2110JitterBuffer(double packetTimeMs, double jitterBufferMs) {
      // A non-positive packet time is treated as 1 ms.
      var packetTime = packetTimeMs > 0 ? packetTimeMs : 1.0;
      var lead = Math.Clamp(jitterBufferMs, 0, 80);
      // The lead is clamped to 0–80 ms, and any non-zero lead holds at least one packet. For
      // example, 2 ms at 0.125 ms gives 16 packets, and capacity is max(16, 64) = 64.
      _target = lead <= 0 ? 0 : Math.Max(1, (int)Math.Round(lead / packetTime));
      _capacity = Math.Max(16, _target * 4);
   }

   public bool CutThrough => _target == 0;

   public int TargetPackets => _target;

   public int Depth {
      get {
         lock (_gate) {
            return _held.Count;
         }
      }
   }

   public void Reset() {
      lock (_gate) {
         _held.Clear();
         _primed = false;
         _haveNext = false;
         _next = 0;
      }
   }

   /// <summary>Copy the packet into the buffer and append every packet that is now due to
   /// <paramref name="released"/>, in sequence order.</summary>
   public void Enqueue(ushort sequence, uint rtpTimestamp, ReadOnlySpan<float> samples,
                       List<(float[] Samples, int Count, uint Timestamp)> released) {
      // The copy is taken before the lock because the caller reuses its array for the next packet.
      var copy = samples.ToArray();
      if (CutThrough) {
         released.Add((copy, copy.Length, rtpTimestamp));
         Interlocked.Increment(ref Released);
         return;
      }
      lock (_gate) {
         // A packet behind the next release point, compared wrap-aware, can no longer be placed in
         // order.
         if (_haveNext && SeqDelta(sequence, _next) < 0) {
            Interlocked.Increment(ref DroppedLate);
            return;
         }
         // A duplicate sequence number overwrites the copy already held.
         _held[sequence] = new Slot(rtpTimestamp, copy);
         if (!_haveNext) {
            _next = sequence;
            _haveNext = true;
         }
         while (_held.Count > _capacity) {
            var oldest = OldestSeq();
            _held.Remove(oldest);
            Interlocked.Increment(ref DroppedOverflow);
            // If the evicted packet was the one awaited, the release point moves past it.
            if (oldest == _next) _next++;
         }
         Drain(released);
      }
   }

   private void Drain(List<(float[] Samples, int Count, uint Timestamp)> released) {
      if (!_primed) {
         // Nothing is released until the target count is held, then release starts at the oldest
         // held sequence, not the first one that arrived.
         if (_held.Count < _target) return;
         _next = OldestSeq();
         _primed = true;
         _haveNext = true;
      }
      while (_held.Remove(_next, out var slot)) {
         released.Add((slot.Samples, slot.Samples.Length, slot.RtpTimestamp));
         Interlocked.Increment(ref Released);
         _next++;
      }
      // A gap that is still open with the buffer nearly full is treated as lost: skip to the oldest held packet.
      if (_primed && _held.Count >= _capacity - 1 && _held.Count > 0) {
         _next = OldestSeq();
         Interlocked.Increment(ref DroppedOverflow);
         Drain(released);
      }
   }

   private ushort OldestSeq() {
      ushort oldest = 0;
      var first = true;
      foreach (var seq in _held.Keys) {
         // This is a linear, wrap-aware scan; it returns 0 when nothing is held.
         if (first || SeqDelta(seq, oldest) < 0) {
            oldest = seq;
            first = false;
         }
      }
      return oldest;
   }

   /// <summary>Signed distance between two 16-bit RTP sequence numbers, wrap-aware.</summary>
   internal static int SeqDelta(ushort a, ushort b) => (short)(a - b);

   private readonly record struct Slot(uint RtpTimestamp, float[] Samples);
}
