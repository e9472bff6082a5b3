using System.Net;
using System.Net.Sockets;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>
/// ST 2110-30 packing math — which device channel lands on which RTP stream, on which port, in how many
/// samples per packet. Pure and allocation-light: this runs when the device is built and when an operator
/// edits the group, never per buffer, so it can afford to be strict about its inputs.
///
/// One device here is not necessarily one RTP stream. A device with more channels than a stream may carry
/// fans out over several streams, each on its own multicast address and port. The channel bus the device
/// renders is one contiguous interleaved block; this is the map from a slice of that block to a (stream, port).
/// </summary>
public static class Smpte2110Packing {
   /// <summary>The most channels this integration will expose.</summary>
   public const int MaxDeviceChannels = 64;

   /// <summary>The channel cap per stream for Levels A and B.</summary>
   public const int LevelAMaxChannelsPerStream = 8;

   public const int SampleRateHz = 48_000;
   public const int BytesPerL24Sample = 3;

   /// <summary>The largest RTP payload allowed without jumbo frames, so a packet fits a standard Ethernet
   /// frame without IP fragmentation.</summary>
   public const int StandardMtuPayloadBudget = 1460;

   public const double PacketTime1Ms = 1.0;
   public const double PacketTime125Us = 0.125;

   /// <summary>
   /// Resolve an operator-entered packing config into a concrete per-stream layout.
   /// </summary>
   /// <param name="channels">Device channel count, clamped to 1…<see cref="MaxDeviceChannels"/>.</param>
   /// <param name="level">Conformance level — caps channels-per-stream and selects the packet time.</param>
   /// <param name="channelsPerStream">Explicit override; null = the cap the level allows.</param>
   /// <param name="packetTimeMs">Requested packet time. Values outside (0, 4] ms fall back to 1 ms.</param>
   /// <param name="jumboFrames">Permits payloads above the standard MTU budget.</param>
   public static Smpte2110PackingPlan Resolve(int channels,
                                              Smpte2110ConformanceLevel level = Smpte2110ConformanceLevel.A,
                                              int? channelsPerStream = null,
                                              double? packetTimeMs = null,
                                              bool jumboFrames = false) {
      channels = Math.Clamp(channels, 1, MaxDeviceChannels);
      // A null, zero, negative or over-4 ms request becomes 1 ms.
      var packetTime = packetTimeMs is > 0 and <= 4 ? packetTimeMs.Value : PacketTime1Ms;

      if (level == Smpte2110ConformanceLevel.C) {
         // Level C may carry every device channel in one stream.
         channelsPerStream = channelsPerStream is > 0 ? Math.Clamp(channelsPerStream.Value, 1, channels) : channels;

         // Without jumbo frames, a packet above the MTU budget drops to the 125 µs packet time.
         if (!jumboFrames && PayloadBytes(channelsPerStream.Value, FramesFor(packetTime)) > StandardMtuPayloadBudget)
            packetTime = PacketTime125Us;
      }
      else {
         // Every level other than C, including B, is capped at 8 channels per stream.
         var levelCap = LevelAMaxChannelsPerStream;
         channelsPerStream = channelsPerStream is > 0
            ? Math.Clamp(channelsPerStream.Value, 1, levelCap)
            : Math.Min(levelCap, channels);

         // Level B may run at 125 µs; otherwise the packet time is 1 ms.
         var requested = packetTime;
         // At Level B, a request of 125 µs or less gives 125 µs. Anything else at A or B becomes 1
         // ms.
         packetTime = level == Smpte2110ConformanceLevel.B && requested <= PacketTime125Us + 1e-9
            ? PacketTime125Us
            : PacketTime1Ms;

         // An explicit 125 µs request is honoured at Level A too.
         if (packetTimeMs is > 0 && (level == Smpte2110ConformanceLevel.B || Math.Abs(requested - PacketTime125Us) < 1e-9))
            packetTime = packetTimeMs.Value <= PacketTime125Us + 1e-9 ? PacketTime125Us : PacketTime1Ms;
      }

      // Without jumbo frames, a packet above the MTU budget drops to 125 µs; if even that does not fit, refuse.
      if (!jumboFrames && PayloadBytes(channelsPerStream.Value, FramesFor(packetTime)) > StandardMtuPayloadBudget)
         packetTime = PacketTime125Us;

      var frames = FramesFor(packetTime);
      // Refuse only if even the packet time reached above still exceeds the budget; with jumbo
      // frames, no size limit is applied.
      if (!jumboFrames && PayloadBytes(channelsPerStream.Value, frames) > StandardMtuPayloadBudget)
         throw new ArgumentException(
            $"ST 2110-30 packet of {channelsPerStream} ch × {frames} frames L24 ({PayloadBytes(channelsPerStream.Value, frames)} bytes) " +
            $"exceeds a standard MTU. Enable jumbo frames or reduce channels-per-stream.");

      // Contiguous ranges, in order, so the bus slice for stream k is one unbroken block and the mixer can
      // read it without a gather step.
      var streamCount = (channels + channelsPerStream.Value - 1) / channelsPerStream.Value;
      var streams = new Smpte2110StreamSlice[streamCount];
      var offset0 = 0;
      for (var k = 0; k < streamCount; k++) {
         var ch = Math.Min(channelsPerStream.Value, channels - offset0);
         streams[k] = new Smpte2110StreamSlice(k, offset0 + 1, ch);
         offset0 += ch;
      }

      return new Smpte2110PackingPlan(channels, channelsPerStream.Value, streamCount, frames, packetTime,
                                      level, jumboFrames, streams);
   }

   /// <summary>Samples in one packet at the given packet time (48 kHz → 48 at 1 ms, 6 at 125 µs).</summary>
   public static int FramesFor(double packetTimeMs) =>
      Math.Max(1, (int)Math.Round(packetTimeMs * SampleRateHz / 1000.0));

   public static int PayloadBytes(int channels, int frames) => channels * frames * BytesPerL24Sample;

   /// <summary>Parse the Level config string. Empty text means Level A; unknown text returns false.</summary>
   public static bool TryParseLevel(string? raw, out Smpte2110ConformanceLevel level) {
      level = Smpte2110ConformanceLevel.A;
      if (string.IsNullOrWhiteSpace(raw)) return true;
      // Enum.TryParse also accepts numeric text, not just level names.
      return Enum.TryParse(raw.Trim(), ignoreCase: true, out level);
   }

   /// <summary>
   /// Multicast address for stream <paramref name="streamIndex"/>: the base group with the final octet
   /// advanced by the stream index, wrapping within 1–254.
   /// </summary>
   public static string MulticastForStream(string baseGroup, int streamIndex) {
      if (!IPAddress.TryParse(baseGroup, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
         throw new ArgumentException($"'{baseGroup}' is not a valid IPv4 multicast group.");
      var b = ip.GetAddressBytes();
      if (b[0] is < 224 or > 239)
         throw new ArgumentException($"'{baseGroup}' is not a valid IPv4 multicast group (224.0.0.0 – 239.255.255.255).");
      var last = b[3] + streamIndex;
      // The octet wraps into 1–254 for base octets of 1 and above. For example, base .250 at index
      // 6 gives 1 + 255 % 254 = .2.
      b[3] = (byte)(1 + (last - 1) % 254);
      return new IPAddress(b).ToString();
   }

   /// <summary>
   /// Port for stream <paramref name="streamIndex"/>, spaced by <paramref name="stride"/> (at least 1).
   /// The default stride of 2 keeps the conventional RTP/RTCP port pairs apart.
   /// </summary>
   public static int PortForStream(int basePort, int streamIndex, int stride = 2) {
      // A stride below 1 is treated as 1. For example, base 5004 at index 3 with stride 2 gives
      // 5010.
      var port = basePort + (streamIndex * Math.Max(1, stride));
      if (port is < 1 or > 65535) throw new ArgumentException($"RTP port {port} is out of range.");
      return port;
   }
}
