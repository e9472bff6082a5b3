/*
 * Two tests. The first routes a sine source through the mix bus of a "Loopback Duplex" output
 * endpoint and hears it on an input endpoint of the same device, checking gain, mute and detach.
 * The second checks that DelayLine shifts interleaved stereo by whole frames, so left and right
 * samples do not trade places.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Mixing;
using TelreLia.Io.Audio.Processing;

namespace TelreLia.Tests.Audio;

[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class AudioMixerTests
{
    [Fact]
    public async Task A_mix_bus_on_the_duplex_device_is_heard_by_an_input_tapping_it()
    {
        AudioTestSupport.Init();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var mixers = new AudioMixerRegistry();
        // Both endpoints share one AudioMixerRegistry. After opening, the speakers' bus must be
        // registered under the speakers' id.
        var speakers = new LocalAudioEndpoint("speakers", mixers, deviceName: "Loopback Duplex");
        var mic = new LocalAudioInputEndpoint("mic", "Loopback Duplex", channels: 2, mixers: mixers);
        var probe = new AudioToneProbe();
        try
        {
            await speakers.OpenAsync(cts.Token);
            var bus = speakers.Mixer!;
            Assert.True(bus.IsRunning);
            // A sine of amplitude 0.5 at gain 0.5 should measure about 0.25, and the check below
            // uses 0.2–0.3.
            var input = bus.AddInput(new AudioSineSource(1500, 0.5f), initialGain: 0.5f);

            await mic.OpenAsync(cts.Token);
            Assert.True(mic.IsOpen);
            Assert.Same(bus, mixers.Get(speakers.Id));
            using var tap = mic.AddTap((block, count) => probe.OnSamples(block, count, mic.Channels));

            await Task.Delay(300);
            var level = await probe.MeasureAsync(1500);
            Assert.InRange(level, 0.2, 0.3);

            input.Muted = true;
            await Task.Delay(300);
            // Muting the input should leave the probe near silence.
            Assert.True(await probe.MeasureAsync(1500) < 0.02);

            input.Detach();
            // Detaching removes the input from the bus's Inputs.
            Assert.Empty(bus.Inputs);
        }
        finally
        {
            await mic.DisposeAsync();
            await speakers.DisposeAsync();
        }
    }

    [Fact]
    public void An_output_delay_keeps_stereo_channels_in_place()
    {
        // Left is 1 and right is -1 throughout.
        var frames = Enumerable.Repeat(new[] { 1f, -1f }, 4800).SelectMany(f => f).ToArray();
        var bytes = MemoryMarshal.AsBytes(frames.AsSpan()).ToArray();
        var source = new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        // 10.41 ms is 499.68 frames, so a delay counted in samples would be odd.
        var delayed = new DelayLine(source.ToSampleProvider(), TimeSpan.FromMilliseconds(10.41));

        var output = new float[frames.Length];
        delayed.Read(output, 0, output.Length);

        // Index 2000 is a left sample of frame 1000, well past the roughly 500-frame delay. A
        // frame-aligned delay gives 1 then -1, while an odd sample count would give -1 then 1.
        Assert.Equal(new[] { 1f, -1f }, output[2000..2002]);
    }
}
