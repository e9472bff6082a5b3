/*
 * Checks that a room track named "ch-2" plays on the second channel, index 1, of the output mixer.
 * The test wires a WebRTC server endpoint over the rig's manager, a speakers output and a
 * two-channel mic input on the same "Loopback Duplex" device, and an egress from room "show-audio"
 * to the speakers. A tap copies everything the mic receives into a shared list. A talent
 * participant publishes a 1 kHz tone on "ch-2", and Goertzel levels per channel are measured until
 * the right channel carries the tone and the left stays quiet.
 */
using LiveKit.Rtc;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Mixing;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

/// <summary>Plays through the stand-in sound device, so it runs with the other device users, one at a time.</summary>
[Collection("AudioSoundDeviceCollection")]
public sealed class WebRtcAudioEgressE2ETests
{
    /// <summary>Amplitude of <paramref name="hz"/> in one channel of interleaved audio (Goertzel).</summary>
    private static double Level(IReadOnlyList<float> interleaved, int channels, int channel, double hz)
    {
        // Goertzel coefficient for a 48 kHz rate: for 1000 Hz it is 2·cos(0.1309) ≈ 1.983.
        double s1 = 0, s2 = 0, coeff = 2 * Math.Cos(2 * Math.PI * hz / 48000);
        var n = 0;
        // Starts at the channel's index and steps by the channel count, so with two channels
        // channel 1 reads samples 1, 3, 5 and n counts frames.
        for (var i = channel; i < interleaved.Count; i += channels, n++)
        {
            var s0 = interleaved[i] + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        // Scaling by 2/n turns the Goertzel power into sine amplitude, so a 0.3 sine reads about
        // 0.3. Max(1, n) keeps an empty block from dividing by zero; it then returns 0.
        return 2 * Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - coeff * s1 * s2)) / Math.Max(1, n);
    }

    [Fact]
    public async Task A_channel_named_track_in_the_room_plays_on_that_channel_of_the_output_mixer()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var server = new WebRtcServerEndpoint("WebRTC", rig.Dir, rig.Port, 0, 0, null, NullLoggerFactory.Instance,
            sharedManager: rig.Manager, sharedCredentials: () => rig.Credentials);
        await server.OpenAsync(cts.Token);
        // The egress receives only endpoint ids and the registry, so both endpoints are registered
        // before it opens.
        rig.Registry.AddEndpoint(server);
        var mixers = new AudioMixerRegistry();
        await using var speakers = new LocalAudioEndpoint("speakers", mixers, deviceName: "Loopback Duplex");
        await using var mic = new LocalAudioInputEndpoint("mic", "Loopback Duplex", channels: 2, mixers: mixers);
        await speakers.OpenAsync(cts.Token);
        rig.Registry.AddEndpoint(speakers);
        await mic.OpenAsync(cts.Token);
        var heard = new List<float>();
        // The tap keeps only the first count samples of each block.
        using var tap = mic.AddTap((block, count) => { lock (heard) heard.AddRange(block.Take(count)); });
        await using var egress = new WebRtcAudioEgressEndpoint("Stage to PA", "show-audio", server.Id, speakers.Id, "",
            rig.Registry, NullLoggerFactory.Instance, rig.Lease);
        await egress.OpenAsync(cts.Token);

        var talent = new Room();
        await talent.ConnectAsync(rig.RtcUrl, rig.Tokens.GenerateToken("talent", "show-audio", LiveKitGrantOptions.Station()),
            new RoomOptions(), cts.Token);
        // The track name "ch-2" selects the mixer channel; the sound is expected on the right,
        // index 1.
        await RoomAudio.PublishToneAsync(talent, "ch-2", 1000, cts.Token);

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        double left = 0, right = 0;
        // Each round clears the list and then waits 300 ms, so a level covers only fresh audio:
        // 14,400 stereo frames, 28,800 samples.
        while (right < 0.05 && DateTime.UtcNow < deadline)
        {
            lock (heard) heard.Clear();
            await Task.Delay(300, cts.Token);
            List<float> block;
            lock (heard) block = heard.ToList();
            (left, right) = (Level(block, mic.Channels, 0, 1000), Level(block, mic.Channels, 1, 1000));
        }
        Assert.True(right >= 0.05, $"right channel level {right:F3} ({egress.Health.Message})");
        // Requires separation as well as signal; for example, right at 0.3 allows left only below
        // 0.03.
        Assert.True(left < right / 10, $"left {left:F3} against right {right:F3}");
        Assert.True(egress.IsPublishing);
        // The tone's amplitude is 0.3, so a peak above 0.2 shows the egress got it at nearly full
        // level.
        Assert.True(egress.IncomingPeak > 0.2f);

        // Cancelling first ends the tone loop before its room disconnects.
        cts.Cancel();
        await talent.DisconnectAsync();
        await egress.CloseAsync();
        Assert.False(rig.Lease.HasHolders);
    }
}
