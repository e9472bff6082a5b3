/*
 * Plays a looping 997 Hz tone through AudioEngine and measures it with AudioToneProbe on a
 * two-channel input endpoint. Setting MasterVolume to 0.25 must then scale the measured amplitude
 * by about that factor. The test belongs to AudioSoundDeviceCollection, whose tests xUnit runs one
 * at a time.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Audio;

namespace TelreLia.Tests.Audio;

[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class AudioEngineTests
{
    [Fact]
    public async Task Engine_plays_a_player_on_the_device_and_master_volume_scales_it()
    {
        var dir = AudioTestSupport.NewTempDir();
        // A 2 s tone at amplitude 0.5. Looping keeps it sounding through both measurements.
        var wav = AudioTestSupport.WriteWav(Path.Combine(dir, "tone.wav"), 48000, 2, 0.5f, (997, 2.0));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var engine = new AudioEngine(NullLogger<AudioEngine>.Instance);
        var mic = new LocalAudioInputEndpoint("mic", channels: 2);
        var probe = new AudioToneProbe();
        try
        {
            await engine.StartAsync(cts.Token);
            // The input is opened only once the engine reports running.
            Assert.True(await AudioTestSupport.WaitUntilAsync(() => engine.IsRunning, TimeSpan.FromSeconds(5)));
            await mic.OpenAsync(cts.Token);
            using var tap = mic.AddTap((block, count) => probe.OnSamples(block, count, mic.Channels));

            var player = engine.CreatePlayer(wav);
            player.IsLooping = true;
            player.Play();
            // Lets the tone reach the input before measuring. The second delay does the same for
            // the volume change.
            await Task.Delay(300);
            var full = await probe.MeasureAsync(997);

            engine.MasterVolume = 0.25f;
            await Task.Delay(300);
            var quiet = await probe.MeasureAsync(997);

            // Full level is about 0.5, and 0.25 × 0.5 ≈ 0.125 gives a ratio inside 0.2–0.3.
            Assert.InRange(full, 0.4, 0.6);
            Assert.InRange(quiet / full, 0.2, 0.3);
        }
        finally
        {
            await mic.DisposeAsync();
            await engine.StopAsync(CancellationToken.None);
            engine.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
