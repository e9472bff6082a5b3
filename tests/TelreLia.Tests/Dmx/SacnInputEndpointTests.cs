/*
 * Feeds hand-built E1.31 packets over unicast UDP to a SacnInputEndpoint bound to loopback. The
 * first test checks that a full 512-slot frame arrives in the event and in the channel copy. The
 * second checks which packets the endpoint drops: repeats of a source's sequence number, other
 * universes and non-zero start codes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Dmx;

namespace TelreLia.Tests.Dmx;

public class SacnInputEndpointTests
{
    /// <summary>
    /// Port 5568 is the standard sACN port that the endpoint listens on.
    /// </summary>
    private static readonly IPEndPoint SacnTarget = new(IPAddress.Loopback, 5568);

    /// <summary>Builds an E1.31 data packet (root, framing and DMP layers) carrying the given slots.</summary>
    private static byte[] BuildE131(Guid cid, int universe, byte sequence, byte[] slots, byte startCode = 0)
    {
        // The header is 126 bytes including the start code, so a full 512-slot universe makes a
        // 638-byte packet.
        var packet = new byte[126 + slots.Length];
        var span = packet.AsSpan();
        // Root layer preamble size; the postamble size at offset 2 stays zero.
        BinaryPrimitives.WriteUInt16BigEndian(span, 0x0010);
        "ASC-E1.17\0\0\0"u8.CopyTo(span.Slice(4));
        // Each layer length has flags 0x7 in the top nibble and counts bytes from the start of
        // that layer. For 512 slots, 638 - 16 = 622 gives 0x726E.
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(16), (ushort)(0x7000 | (packet.Length - 16)));
        BinaryPrimitives.WriteUInt32BigEndian(span.Slice(18), 0x00000004);
        // The CID is written big-endian, so the bytes follow the Guid's printed order; the
        // endpoint tells sources apart by this value.
        cid.TryWriteBytes(span.Slice(22, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(38), (ushort)(0x7000 | (packet.Length - 38)));
        // Framing layer data vector, followed by a 64-byte source name field starting at offset
        // 44.
        BinaryPrimitives.WriteUInt32BigEndian(span.Slice(40), 0x00000002);
        "Test source"u8.CopyTo(span.Slice(44));
        // Priority 100. The sync address and options bytes stay zero.
        span[108] = 100;
        span[111] = sequence;
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(113), (ushort)universe);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(115), (ushort)(0x7000 | (packet.Length - 115)));
        span[117] = 0x02;
        span[118] = 0xA1;
        // DMP layer: first property address stays 0 and the address increment is 1.
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(121), 1);
        // The count includes the start code, so a full universe gives 513.
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(123), (ushort)(slots.Length + 1));
        // A non-zero start code marks the slots as something other than DMX levels.
        span[125] = startCode;
        slots.CopyTo(span.Slice(126));
        return packet;
    }

    [Fact]
    public async Task SacnInput_ReceivesUnicastE131Data()
    {
        var input = new SacnInputEndpoint(5, useMulticast: false, bindAddress: "127.0.0.1");
        var received = new TaskCompletionSource<DmxDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        input.DataReceived += (_, e) => received.TrySetResult(e);
        await input.OpenAsync();
        try
        {
            var slots = new byte[512];
            // The first and last slots are set so a truncated or shifted frame fails the
            // comparison.
            slots[0] = 1;
            slots[511] = 200;
            using var udp = new UdpClient();
            await udp.SendAsync(BuildE131(Guid.NewGuid(), 5, 1, slots), SacnTarget);

            var e = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(5, e.Universe);
            Assert.Equal(slots, e.Data);
            // The received data must also be kept as the endpoint's current channel state.
            Assert.Equal(slots, input.GetChannelsCopy());
        }
        finally
        {
            await input.CloseAsync();
        }
    }

    [Fact]
    public async Task SacnInput_DropsRepeatedSequenceOtherUniverseAndNonDmxStartCode()
    {
        var input = new SacnInputEndpoint(6, useMulticast: false, bindAddress: "127.0.0.1");
        var values = new List<byte>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        input.DataReceived += (_, e) =>
        {
            // The list is locked because the event may fire on the receive thread while the test
            // reads it.
            lock (values) values.Add(e.Data[0]);
            if (e.Data[0] == 50) done.TrySetResult();
        };
        await input.OpenAsync();
        try
        {
            var cid = Guid.NewGuid();
            using var udp = new UdpClient();
            // The first packet from this source, with sequence 10, is delivered.
            await udp.SendAsync(BuildE131(cid, 6, 10, new byte[] { 10 }), SacnTarget);
            // Same source and same sequence 10, so it must be dropped as a repeat.
            await udp.SendAsync(BuildE131(cid, 6, 10, new byte[] { 20 }), SacnTarget);
            // Sequence 11 is new, but universe 7 is not the one the endpoint listens on.
            await udp.SendAsync(BuildE131(cid, 7, 11, new byte[] { 30 }), SacnTarget);
            // Sequence 12 is new and the universe matches, but start code 0xCC is not DMX.
            await udp.SendAsync(BuildE131(cid, 6, 12, new byte[] { 40 }, startCode: 0xCC), SacnTarget);
            // A second source starting at the same sequence number is not a repeat.
            await udp.SendAsync(BuildE131(Guid.NewGuid(), 6, 10, new byte[] { 50 }), SacnTarget);

            await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Only the first packet and the second source's packet get through, in send order.
            Assert.Equal(new byte[] { 10, 50 }, values);
            // PacketCount rises only for accepted packets, so the three dropped ones don't count.
            Assert.Equal(2, input.PacketCount);
        }
        finally
        {
            await input.CloseAsync();
        }
    }
}
