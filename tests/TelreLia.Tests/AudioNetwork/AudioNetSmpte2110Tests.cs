using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio.Smpte2110;

namespace TelreLia.Tests.AudioNetwork;

public sealed class AudioNetSmpte2110Tests
{
    [AudioNetnsFact]
    public async Task A_cue_sent_on_st2110_is_received_by_an_endpoint_set_up_from_the_senders_sdp()
    {
        using var ns = AudioNetNamespace.Create();
        var dir = AudioNetSupport.NewTempDir();
        var (engine, players, services) = AudioNetSupport.NewPlayout();
        var logger = NullLogger<Smpte2110Endpoint>.Instance;
        var sender = new Smpte2110Endpoint("Desk TX", engine, new Smpte2110EndpointOptions
        {
            Channels = 2, RxEnabled = false, TxMulticastBase = "239.30.1.1", Port = 5004, Ttl = 8,
        }, logger);
        Smpte2110Endpoint? receiver = null;
        using var capture = new AudioNetUdpCapture(ns);
        try
        {
            await ns.Invoke(() => sender.OpenAsync());
            Assert.True(Smpte2110SdpBuilder.TryParse(sender.SdpForTxStream(0)!, out var sdp));
            Assert.Equal(("239.30.1.1", 5004, 2, 48000), (sdp.MulticastAddress, sdp.Port, sdp.Channels, sdp.SampleRate));

            receiver = new Smpte2110Endpoint("Desk RX", engine, new Smpte2110EndpointOptions
            {
                Channels = sdp.Channels, TxEnabled = false, RxMulticastBase = sdp.MulticastAddress, Port = sdp.Port,
                PayloadType = sdp.PayloadType, PacketTimeMs = sdp.PacketTimeMs, SapEnabled = false,
            }, logger);
            await ns.Invoke(() => receiver.OpenAsync());
            var probe = new AudioNetToneProbe(2);
            using var tap = receiver.AddTap(probe.OnSamples);
            var ttl = capture.TtlOfFirstDatagramToAsync(5004);

            var cue = await players.PlayAsync(new PlayRequest
            {
                FileName = AudioNetSupport.WriteTone(Path.Combine(dir, "tone.wav"), 750, 3),
                OutputSinkId = sender.Id,
            });

            Assert.Equal(PlayerState.Playing, cue.State);
            Assert.InRange(await probe.MeasureAsync(750), 0.4, 0.6);
            // The configured multicast TTL is what leaves the socket.
            Assert.Equal(8, await ttl);
        }
        finally
        {
            await sender.DisposeAsync();
            if (receiver is not null) await receiver.DisposeAsync();
            engine.Dispose();
            await services.DisposeAsync();
            Directory.Delete(dir, true);
        }
    }
}
