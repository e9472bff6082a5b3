using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio.Aes67;
using TelreLia.Io.Audio.Smpte2110;

namespace TelreLia.Tests.AudioNetwork;

public sealed class AudioNetAes67Tests
{
    private static readonly IPAddress SapGroup = IPAddress.Parse("239.255.255.255");

    [AudioNetnsFact]
    public async Task A_cue_on_an_aes67_output_is_announced_by_sap_and_heard_by_an_aes67_input()
    {
        using var ns = AudioNetNamespace.Create();
        var dir = AudioNetSupport.NewTempDir();
        var (engine, players, services) = AudioNetSupport.NewPlayout();
        var output = new Aes67Endpoint("Stage", engine, "239.69.83.67", 5004, 48000, 2, 1.0, NullLogger<Aes67Endpoint>.Instance);
        // Joined inside the namespace before the output opens, so the first announcement on the
        // SAP group and port is not missed.
        using var sap = ns.Invoke(() => JoinedUdp(SapGroup, 9875));
        using var capture = new AudioNetUdpCapture(ns);
        // Bounds both SAP receives, so a missing announcement or deletion fails instead of
        // hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await ns.Invoke(() => output.OpenAsync());

            var announcement = (await sap.ReceiveAsync(cts.Token)).Buffer;
            // SAP first byte: version 1, announcement.
            Assert.Equal(0x20, announcement[0]);
            var sdp = SapPayload(announcement);
            Assert.True(Smpte2110SdpBuilder.TryParse(sdp, out var stream));
            Assert.Equal(("239.69.83.67", 5004, 2, 48000, (byte)96, 1.0),
                (stream.MulticastAddress, stream.Port, stream.Channels, stream.SampleRate, stream.PayloadType, stream.PacketTimeMs));

            // Built from the parsed SDP rather than the constants, so reception checks what was
            // announced.
            var input = new Aes67InputEndpoint("Return", stream.MulticastAddress, stream.Port, stream.SampleRate, stream.Channels,
                NullLogger<Aes67InputEndpoint>.Instance);
            await ns.Invoke(() => input.OpenAsync());
            var probe = new AudioNetToneProbe(2);
            using var tap = input.AddTap(probe.OnSamples);
            // Started before the cue, so the first datagram to port 5004 is seen.
            var ttl = capture.TtlOfFirstDatagramToAsync(5004);

            var cue = await players.PlayAsync(new PlayRequest
            {
                FileName = AudioNetSupport.WriteTone(Path.Combine(dir, "tone.wav"), 750, 3),
                OutputSinkId = output.SinkId,
            });

            Assert.Equal(PlayerState.Playing, cue.State);
            Assert.InRange(await probe.MeasureAsync(750), 0.4, 0.6);
            // The transmitter sets a TTL of 4 for its multicast (the system default would be 1).
            Assert.Equal(4, await ttl);
            var health = await input.CheckHealthAsync();
            Assert.Equal(0L, health.Metrics["packetsDropped"]);

            await output.CloseAsync();
            var deletion = (await sap.ReceiveAsync(cts.Token)).Buffer;
            // The same first byte with the deletion flag set. Bytes 2–3 hold the message ID hash,
            // which must match the announcement so the deletion names the same session.
            Assert.Equal(0x24, deletion[0]);
            Assert.Equal(announcement.AsSpan(2, 2).ToArray(), deletion.AsSpan(2, 2).ToArray());
            await input.CloseAsync();
        }
        finally
        {
            // Runs even after a failed assertion; endpoints go before the engine that feeds them.
            await output.DisposeAsync();
            engine.Dispose();
            await services.DisposeAsync();
            Directory.Delete(dir, true);
        }
    }

    [AudioNetnsFact]
    public async Task A_cue_fanned_out_to_two_aes67_outputs_reaches_both_intact()
    {
        using var ns = AudioNetNamespace.Create();
        var dir = AudioNetSupport.NewTempDir();
        var (engine, players, services) = AudioNetSupport.NewPlayout();
        var outputs = new[] { "239.69.83.67", "239.69.83.68" }
            .Select(g => new Aes67Endpoint(g, engine, g, 5004, 48000, 2, 1.0, NullLogger<Aes67Endpoint>.Instance)).ToArray();
        var inputs = outputs
            .Select(o => new Aes67InputEndpoint("in", o.Name, 5004, 48000, 2, NullLogger<Aes67InputEndpoint>.Instance)).ToArray();
        var probes = inputs.Select(_ => new AudioNetToneProbe(2)).ToArray();
        try
        {
            for (var i = 0; i < 2; i++)
            {
                // Each input opens before its output, so the first packets have a receiver.
                await ns.Invoke(() => inputs[i].OpenAsync());
                await ns.Invoke(() => outputs[i].OpenAsync());
                inputs[i].AddTap(probes[i].OnSamples);
            }

            await players.PlayAsync(new PlayRequest
            {
                FileName = AudioNetSupport.WriteTone(Path.Combine(dir, "tone.wav"), 750, 3),
                OutputSinkId = "fanout:" + outputs[0].SinkId + "," + outputs[1].SinkId,
            });

            Assert.InRange(await probes[0].MeasureAsync(750), 0.4, 0.6);
            Assert.InRange(await probes[1].MeasureAsync(750), 0.4, 0.6);
        }
        finally
        {
            foreach (var o in outputs) await o.DisposeAsync();
            foreach (var i in inputs) await i.DisposeAsync();
            engine.Dispose();
            await services.DisposeAsync();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task An_aes67_output_with_a_bad_group_or_packet_time_refuses_to_open()
    {
        var (engine, _, services) = AudioNetSupport.NewPlayout();
        try
        {
            var unicast = new Aes67Endpoint("x", engine, "10.0.0.1", 5004, 48000, 2, 1.0, NullLogger<Aes67Endpoint>.Instance);
            // A 5 ms packet time is expected to be rejected.
            var longPackets = new Aes67Endpoint("y", engine, "239.69.83.67", 5004, 48000, 2, 5.0, NullLogger<Aes67Endpoint>.Instance);

            await Assert.ThrowsAsync<ArgumentException>(() => unicast.OpenAsync());
            await Assert.ThrowsAsync<ArgumentException>(() => longPackets.OpenAsync());
            Assert.False(unicast.IsOpen);
            Assert.False(longPackets.IsOpen);
        }
        finally
        {
            engine.Dispose();
            await services.DisposeAsync();
        }
    }

    private static UdpClient JoinedUdp(IPAddress group, int port)
    {
        var udp = new UdpClient(AddressFamily.InterNetwork);
        // Lets this socket share the SAP port with other binders in the namespace.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        udp.JoinMulticastGroup(group);
        return udp;
    }

    /// <summary>The SDP text of a SAP packet (after the header, origin and payload type).</summary>
    private static string SapPayload(byte[] packet)
    {
        // Skips the 4-byte header, the authentication data (packet[1] counts 32-bit words), and
        // the 4-byte IPv4 origin. With no authentication, start is 8.
        var start = 4 + packet[1] * 4 + 4;
        // The payload type is a NUL-terminated string before the SDP.
        var typeEnd = Array.IndexOf(packet, (byte)0, start);
        Assert.Equal("application/sdp", Encoding.ASCII.GetString(packet, start, typeEnd - start));
        return Encoding.UTF8.GetString(packet, typeEnd + 1, packet.Length - typeEnd - 1);
    }
}
