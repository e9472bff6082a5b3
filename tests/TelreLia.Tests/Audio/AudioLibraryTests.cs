/*
 * Exercises the audio library end to end against real files in a per-test temporary directory.
 * Create builds a LibraryService together with its repository, analysis service and category
 * store, all sharing one repository, and the tests import WAV bytes through it and check the
 * stored record, the waveform peaks, category edits and a zip backup round trip. Create can be
 * called more than once per test with different names, giving independent stores under the same
 * root; the backup test uses one as source and one as restore target. Repositories are collected
 * in _owned so Dispose releases them before the whole tree is deleted.
 */
using System.IO.Compression;
using TelreLia.Core.Storage;
using TelreLia.Io.Audio.Models;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Tests.Audio;

public sealed class AudioLibraryTests : IDisposable
{
    private readonly string _dir = AudioTestSupport.NewTempDir();
    /// <summary>
    /// Repositories opened by Create, released in Dispose ahead of deleting the temporary tree.
    /// </summary>
    private readonly List<IDisposable> _owned = [];

    public void Dispose()
    {
        // Release each repository first; the recursive delete that follows removes every store
        // created under _dir.
        foreach (var d in _owned) d.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Roots a full library stack at _dir/name: the database, analysis output under root/analysis,
    /// the category store, and root/library as the folder imported audio is copied into.
    /// </summary>
    private (LibraryService Library, AudioAnalysisService Analysis, CategoryStore Categories, LiteDbRepository<AudioFile> Repo, string LibraryPath) Create(string name)
    {
        var root = Path.Combine(_dir, name);
        var repo = new LiteDbRepository<AudioFile>(new ShowDataDirectory(root));
        _owned.Add(repo);
        var analysis = new AudioAnalysisService(repo, Path.Combine(root, "analysis"));
        var categories = new CategoryStore(root);
        var libraryPath = Path.Combine(root, "library");
        return (new LibraryService(repo, categories, analysis, libraryPath), analysis, categories, repo, libraryPath);
    }

    [Fact]
    public async Task Import_analyse_categorise_and_back_up_round_trip()
    {
        var (library, analysis, categories, repo, libraryPath) = Create("show");
        // One second of a 1000 Hz tone at amplitude 0.5, 44100 Hz, two channels.
        var wav = AudioTestSupport.WriteWav(Path.Combine(_dir, "kick.wav"), 44100, 2, 0.5f, (1000, 1.0));

        AudioFile file;
        await using (var upload = File.OpenRead(wav))
            file = await library.ImportFileAsync(upload, "Kick.wav", "audio/wav");

        Assert.Equal("Kick.wav", file.FileName);
        Assert.StartsWith(libraryPath, file.FilePath);
        Assert.Equal(44100, file.SampleRate);
        Assert.InRange(file.Duration.TotalSeconds, 0.99, 1.01);
        // The returned record has not been analysed yet.
        Assert.Equal(AnalysisStatus.Pending, file.AnalysisStatus);

        var peaks = await library.GetWaveformPeaksAsync(file.Id);
        Assert.NotNull(peaks);
        Assert.Equal(2, peaks!.Channels);
        // The peaks come back as 800 buckets per channel; for this 44100-sample file each bucket
        // spans about 55 samples.
        Assert.Equal(800, peaks.SamplesPerChannel);
        Assert.All(peaks.Peaks, ch => Assert.Equal(800, ch.Length));
        // Buckets 10 to 709 leave out both edges; every bucket in between must hold a peak near
        // the tone's 0.5 amplitude.
        Assert.InRange(peaks.Peaks[0].Skip(10).Take(700).Min(), 0.45, 0.55);
        // A sine of peak 0.5 has an RMS of 0.5 / √2 ≈ 0.354, which falls inside 0.3–0.4.
        Assert.InRange(peaks.Rms[400], 0.3, 0.4);

        // The padded name is stored trimmed, as the later calls with plain "Drums" rely on.
        Assert.True(await library.CreateCategoryAsync(" Drums "));
        await library.UpdateAsync(file.Id, f => f.Category = "Drums");
        Assert.True(await library.RenameCategoryAsync("Drums", "Percussion"));
        Assert.Equal(["Percussion"], await library.GetCategoriesAsync());
        // Renaming a category also rewrites the category of each track that used the old name.
        Assert.Equal("Percussion", (await library.GetByIdAsync(file.Id))!.Category);

        // The backup reads from the same repository, category store and audio folder the library
        // wrote to.
        var backup = new BackupService(repo, categories, libraryPath);
        await using var zip = await backup.ExportAsync();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true))
        {
            Assert.NotNull(archive.GetEntry("manifest.json"));
            Assert.NotNull(archive.GetEntry("audio-library.json"));
            // Audio entries are named by record id, not by the uploaded file name.
            Assert.NotNull(archive.GetEntry($"audio/{file.Id}.wav"));
        }

        // Rewind the export for the import; leaveOpen kept the stream usable after the archive was
        // read.
        zip.Position = 0;
        var (restoredLibrary, _, restoredCategories, restoredRepo, restoredPath) = Create("restored");
        var result = await new BackupService(restoredRepo, restoredCategories, restoredPath).ImportAsync(zip);

        Assert.True(result.Success);
        Assert.Equal(1, result.RestoredFiles);
        var restored = await restoredLibrary.GetByIdAsync(file.Id);
        Assert.NotNull(restored);
        // The restored record points into the restore target's library folder, with the same bytes
        // as the source.
        Assert.Equal(Path.Combine(restoredPath, $"{file.Id}.wav"), restored!.FilePath);
        Assert.Equal(File.ReadAllBytes(file.FilePath), File.ReadAllBytes(restored.FilePath));
        Assert.Contains("Percussion", await restoredLibrary.GetCategoriesAsync());

        // A clip whose record exists is skipped without overwrite, and no audio is written for it.
        var movedPath = Path.Combine(_dir, "moved");
        // Importing back into the source repository with an empty folder makes any written audio
        // visible.
        var again = await new BackupService(repo, categories, movedPath).ImportAsync(await backup.ExportAsync());
        Assert.Equal((0, 1), (again.RestoredFiles, again.SkippedFiles));
        Assert.Empty(Directory.GetFiles(movedPath));
    }

    [Fact]
    public async Task Import_rejects_unknown_and_undecodable_files_and_keeps_nothing()
    {
        var (library, _, _, _, libraryPath) = Create("show");

        // A text file is refused before any decoding.
        await Assert.ThrowsAsync<ArgumentException>(() => library.ImportFileAsync(new MemoryStream([1, 2, 3]), "notes.txt", "text/plain"));
        // A .wav name with 4096 bytes of zeros has no readable audio header, so decoding fails.
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => library.ImportFileAsync(new MemoryStream(new byte[4096]), "noise.wav", "audio/wav"));

        Assert.StartsWith("Unsupported audio format", ex.Message);
        // Neither rejected upload leaves a file or a record behind.
        Assert.Empty(Directory.GetFiles(libraryPath));
        Assert.Empty(await library.GetAllAsync());
    }

    [Fact]
    public async Task Deleting_a_category_clears_it_from_its_tracks()
    {
        var (library, _, _, _, _) = Create("show");
        var wav = AudioTestSupport.WriteWav(Path.Combine(_dir, "a.wav"), 48000, 1, 0.5f, (440, 0.2));
        AudioFile file;
        await using (var upload = File.OpenRead(wav))
            file = await library.ImportFileAsync(upload, "a.wav", "audio/wav");
        await library.UpdateAsync(file.Id, f => f.Category = "FX");

        // The second delete of the same category reports that there was nothing to delete.
        Assert.True(await library.DeleteCategoryAsync("FX"));
        Assert.False(await library.DeleteCategoryAsync("FX"));
        // The track still exists but its category is cleared to null.
        Assert.Null((await library.GetByIdAsync(file.Id))!.Category);
        Assert.Empty(await library.GetCategoriesAsync());
    }
}
