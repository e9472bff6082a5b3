/*
 * Runs Art-Net sender and receiver endpoints against each other over loopback and checks the
 * ArtPollReply byte layout. The collection attribute puts these tests in one xUnit collection with
 * the other tests that use the Art-Net port, so they never run at the same time.
 */
using TelreLia.Core.Endpoints;
using TelreLia.Io.Dmx;

namespace TelreLia.Tests.Dmx;

[Collection("Dmx Art-Net port")]
public class ArtNetLoopbackTests
{
    [Fact]
    public async Task ArtNetOutput_IsReceivedByArtNetInputOnLoopback()
    {
        var input = new ArtNetInputEndpoint(7, bindAddress: "127.0.0.1");
        var output = new ArtNetEndpoint(7, targetIp: "127.0.0.1");
        // RunContinuationsAsynchronously keeps the awaiting test off the receive thread that
        // completes the task.
        var received = new TaskCompletionSource<DmxDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first packet and ignores any that arrive later.
        input.DataReceived += (_, e) => received.TrySetResult(e);
        // The input opens first, so it is listening before any frame is sent.
        await input.OpenAsync();
        await output.OpenAsync();
        try
        {
            var frame = new byte[512];
            frame[0] = 255;
            // Setting the first and last bytes checks that the full 512-byte frame arrives
            // unshifted.
            frame[511] = 17;
            await output.SendAsync(frame);

            var e = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(7, e.Universe);
            Assert.Equal(frame, e.Data);
            Assert.Equal(1, input.PacketCount);
        }
        finally
        {
            await output.CloseAsync();
            await input.CloseAsync();
        }
    }

    [Fact]
    public async Task ArtNetInput_IgnoresOtherUniverses()
    {
        var input = new ArtNetInputEndpoint(2, bindAddress: "127.0.0.1");
        var otherUniverse = new ArtNetEndpoint(3, targetIp: "127.0.0.1");
        var sameUniverse = new ArtNetEndpoint(2, targetIp: "127.0.0.1");
        var received = new TaskCompletionSource<DmxDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        input.DataReceived += (_, e) => received.TrySetResult(e);
        await input.OpenAsync();
        await otherUniverse.OpenAsync();
        await sameUniverse.OpenAsync();
        try
        {
            // The universe 3 packet goes out first, and the PacketCount of 1 below shows it was
            // dropped without being counted.
            await otherUniverse.SendAsync(Enumerable.Repeat((byte)99, 512).ToArray());
            var frame = new byte[512];
            frame[100] = 50;
            await sameUniverse.SendAsync(frame);

            var e = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(frame, e.Data);
            Assert.Equal(1, input.PacketCount);
        }
        finally
        {
            await sameUniverse.CloseAsync();
            await otherUniverse.CloseAsync();
            await input.CloseAsync();
        }
    }

    [Fact]
    public void ArtPollReply_PutsStyleAtOffset200AndRoundTripsNamesAndMac()
    {
        var reply = new ArtPollReplyPacket
        {
            IpAddress = new byte[] { 127, 0, 0, 1 },
            Style = 0x01,
            ShortName = "Node",
            LongName = "Node long name",
            MacAddress = new byte[] { 1, 2, 3, 4, 5, 6 },
        };

        var bytes = reply.ToBytes();
        var parsed = Assert.IsType<ArtPollReplyPacket>(ArtNetPacket.Parse(bytes));

        // The reply is 239 bytes long, and the Style value set above lands at byte 200.
        Assert.Equal(239, bytes.Length);
        Assert.Equal(0x01, bytes[200]);
        Assert.Equal(0, bytes[217]);
        Assert.Equal("Node", parsed.ShortName);
        Assert.Equal("Node long name", parsed.LongName);
        // Parse gives back the names and MAC address that ToBytes wrote.
        Assert.Equal(reply.MacAddress, parsed.MacAddress);
    }
}
