using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio.CloudSfx;

namespace TelreLia.Tests.AudioNetwork;

public sealed class AudioNetSfxTests : IDisposable
{
    private readonly string _dir = AudioNetSupport.NewTempDir();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Generated_audio_is_stashed_previewed_on_a_sink_and_stopped_by_the_preview_tag()
    {
        var (engine, players, services) = AudioNetSupport.NewPlayout();
        try
        {
            var cache = new SfxGenerationCache(Path.Combine(_dir, "cache"), NullLogger<SfxGenerationCache>.Instance);
            var wav = await File.ReadAllBytesAsync(AudioNetSupport.WriteTone(Path.Combine(_dir, "gen.wav"), 750, 2));
            var preview = new SfxPreviewService(players);
            var stashed = await cache.AddAsync("sfx", wav, "audio/wav", "elevenlabs", "a door slam", null, null, "slam.wav");
            var transient = await cache.WriteTransientAsync(wav, "audio/x-wav");

            var first = await preview.PlayFileAsync(cache.Get(stashed.Id.ToUpperInvariant())!.FilePath, "aes67:preview");
            var second = await preview.PlayFileAsync(transient, "aes67:preview");
            var block = new float[1920];
            engine.MixForNetworkSink("aes67:preview", block, 0, block.Length);

            Assert.Equal(Path.Combine(_dir, "cache", stashed.Id + ".wav"), stashed.FilePath);
            Assert.EndsWith(".wav", transient);
            Assert.Equal((PlayerState.Playing, "sfx-preview", "aes67:preview"), (first.State, first.PlayerTag, first.OutputSinkId));
            Assert.Equal(PlayerState.Playing, second.State);
            // Both previews sound on the sink.
            Assert.InRange(AudioNetSupport.Rms(block), 0.6, 0.8);

            await preview.StopAsync();
            Assert.True(await AudioNetSupport.WaitUntilAsync(() => !players.GetActivePlayers().Any(), TimeSpan.FromSeconds(2)));
            Assert.True(cache.Delete(stashed.Id));
            Assert.False(File.Exists(stashed.FilePath));
            Assert.Null(cache.Get(stashed.Id));
            Assert.False(cache.Delete(stashed.Id));
        }
        finally
        {
            engine.Dispose();
            await services.DisposeAsync();
        }
    }

    [Fact]
    public async Task Day_old_files_are_swept_and_a_moved_cache_forgets_its_entries()
    {
        var first = Path.Combine(_dir, "a");
        Directory.CreateDirectory(first);
        var old = Path.Combine(first, "old.mp3");
        var fresh = Path.Combine(first, "fresh.mp3");
        await File.WriteAllBytesAsync(old, [1]);
        await File.WriteAllBytesAsync(fresh, [2]);
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-25));

        var cache = new SfxGenerationCache(first, NullLogger<SfxGenerationCache>.Instance);
        var gone = await cache.AddAsync("tts", [3], "audio/mpeg", "ep", null, "hello", "voice", null);
        var kept = await cache.AddAsync("sfx", [4], "audio/unknown", "ep", "wind", null, null, null);
        File.Delete(gone.FilePath);
        var goneEntry = cache.Get(gone.Id);
        var keptEntry = cache.Get(kept.Id);
        cache.SetCacheDir(Path.Combine(_dir, "b"));

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        Assert.EndsWith(".mp3", kept.FilePath);
        // An entry whose file went away reads as absent; a moved cache drops the rest but leaves their files.
        Assert.Null(goneEntry);
        Assert.Equal(kept, keptEntry);
        Assert.Null(cache.Get(kept.Id));
        Assert.True(File.Exists(kept.FilePath));
    }
}
