/*
 * Tests AudioPlayer by pulling samples directly through FillBuffer, with no device involved. It
 * covers decoding WAV, MP3 and OGG to 48 kHz stereo, in and out points, double tempo with
 * preserved pitch, and a pause that holds once all audio is queued. DrainAsync is the shared pull
 * loop, and AudioTestSupport writes, encodes and analyses the tone files.
 */
using TelreLia.Io.Audio;

namespace TelreLia.Tests.Audio;

public sealed class AudioPlayerTests
{
    /// <summary>Plays <paramref name="player"/> and pulls everything it yields (interleaved 48 kHz stereo) until it stops.</summary>
    private static async Task<List<float>> DrainAsync(AudioPlayer player, TimeSpan timeout)
    {
        var output = new List<float>();
        var block = new float[1024];
        player.Play();
        var deadline = DateTime.UtcNow + timeout;
        while (player.State != AudioPlayerState.Stopped && DateTime.UtcNow < deadline)
        {
            Array.Clear(block);
            // FillBuffer returns how many floats it wrote. A return of 0 makes the loop wait 5 ms
            // instead of spinning. The loop ends on Stopped or at the deadline, so a player that
            // never stops yields whatever it produced by then.
            var n = player.FillBuffer(block, 0, block.Length);
            output.AddRange(block.Take(n));
            if (n == 0) await Task.Delay(5);
        }
        return output;
    }

    [Theory]
    [InlineData(".wav")]
    [InlineData(".mp3")]
    [InlineData(".ogg")]
    public async Task Player_decodes_a_file_to_48k_stereo(string extension)
    {
        var dir = AudioTestSupport.NewTempDir();
        try
        {
            // 44.1 kHz mono, so the decoder has to upmix and resample.
            var wav = AudioTestSupport.WriteWav(Path.Combine(dir, "src.wav"), 44100, 1, 0.5f, (440, 1.0));
            // The .wav case plays the written file directly, while the other formats are encoded
            // from it.
            var file = extension == ".wav" ? wav : AudioTestSupport.Encode(wav, Path.Combine(dir, "src" + extension));
            using var player = new AudioPlayer(file);

            var output = await DrainAsync(player, TimeSpan.FromSeconds(10));

            Assert.InRange(player.Duration.TotalSeconds, 0.95, 1.1);
            // Float count / 2 channels / 48000 gives seconds of output, so about 1 s is expected.
            Assert.InRange(output.Count / 2 / 48000.0, 0.9, 1.1);
            // Measures only the middle half, leaving out the first and last quarter.
            var middle = output.Skip(output.Count / 4).Take(output.Count / 2).ToList();
            var left = AudioTestSupport.Channel(middle, 2, 0);
            var right = AudioTestSupport.Channel(middle, 2, 1);
            Assert.InRange(AudioTestSupport.ToneAmplitude(left, 440), 0.4, 0.6);
            Assert.InRange(AudioTestSupport.ToneAmplitude(right, 440), 0.4, 0.6);
            Assert.True(player.HasCompletedPlayback);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task In_and_out_points_bound_what_is_played()
    {
        var dir = AudioTestSupport.NewTempDir();
        try
        {
            // Three 0.5 s tones at 440, 880 and 1320 Hz. In 0.5 s and out 1.0 s select exactly the
            // 880 Hz segment.
            var wav = AudioTestSupport.WriteWav(Path.Combine(dir, "three.wav"), 48000, 2, 0.5f, (440, 0.5), (880, 0.5), (1320, 0.5));
            using var player = new AudioPlayer(wav) { InPoint = TimeSpan.FromSeconds(0.5), OutPoint = TimeSpan.FromSeconds(1.0) };

            var left = AudioTestSupport.Channel(await DrainAsync(player, TimeSpan.FromSeconds(10)), 2, 0);

            Assert.InRange(left.Length / 48000.0, 0.45, 0.55);
            Assert.True(AudioTestSupport.ToneAmplitude(left, 880) > 0.4);
            Assert.True(AudioTestSupport.ToneAmplitude(left, 440) < 0.05);
            Assert.True(AudioTestSupport.ToneAmplitude(left, 1320) < 0.05);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Double_tempo_halves_the_length_and_keeps_the_pitch()
    {
        var dir = AudioTestSupport.NewTempDir();
        try
        {
            var wav = AudioTestSupport.WriteWav(Path.Combine(dir, "tone.wav"), 48000, 2, 0.5f, (440, 2.0));
            // At rate 2 with pitch preserved, 2 s of 440 Hz should last about 1 s and stay at 440
            // Hz rather than rise to 880 Hz.
            using var player = new AudioPlayer(wav) { PlaybackRate = 2f, PreservePitch = true };

            var left = AudioTestSupport.Channel(await DrainAsync(player, TimeSpan.FromSeconds(10)), 2, 0);

            Assert.InRange(left.Length / 48000.0, 0.9, 1.15);
            var middle = left.Skip(left.Length / 4).Take(left.Length / 2).ToList();
            Assert.True(AudioTestSupport.ToneAmplitude(middle, 440) > 0.25);
            Assert.True(AudioTestSupport.ToneAmplitude(middle, 880) < 0.05);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task A_pause_in_the_last_buffered_stretch_holds_until_resumed()
    {
        var dir = AudioTestSupport.NewTempDir();
        try
        {
            // Short enough that the whole file is decoded and queued at once.
            var wav = AudioTestSupport.WriteWav(Path.Combine(dir, "short.wav"), 48000, 2, 0.5f, (440, 0.25));
            using var player = new AudioPlayer(wav);
            player.Play();
            // One block of 1024 floats, 512 stereo frames, is played before pausing.
            var played = player.FillBuffer(new float[1024], 0, 1024);
            player.Pause();

            // Longer than the drain's three seconds.
            await Task.Delay(TimeSpan.FromSeconds(3.5));
            Assert.Equal(AudioPlayerState.Paused, player.State);
            // A paused player has not completed, even though all its audio is already buffered.
            Assert.False(player.HasCompletedPlayback);

            player.Resume();
            var rest = await DrainAsync(player, TimeSpan.FromSeconds(10));
            // Floats from before and after the pause add up to about 0.25 s, so none were lost or
            // repeated across the pause.
            Assert.InRange((played + rest.Count) / 2 / 48000.0, 0.24, 0.26);
            Assert.True(player.HasCompletedPlayback);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
