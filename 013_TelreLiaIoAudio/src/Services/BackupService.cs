/*
 * Packs the audio library into a zip archive held in memory, and restores such an archive into the
 * repository, the category store and the library folder. ExportAsync writes a manifest, one JSON
 * document holding every audio record and category, and then each record's audio bytes under
 * audio/{Id}{extension}. ImportAsync reads that JSON document back, finds each record's audio
 * entry by the same naming rule, copies it into the library folder and saves the record with its
 * path pointed there. Categories are merged in by adding names, never by removing them. The
 * library path is expanded when it is set, so SetLibraryPath must be called before ImportAsync for
 * a new folder to be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TelreLia.Core.Storage;
using TelreLia.Io.Audio.Models;

namespace TelreLia.Io.Audio.Services;

public class BackupService
{
    private readonly IRepository<AudioFile> _repo;
    private readonly CategoryStore _categories;
    private string _libraryPath;

    public BackupService(IRepository<AudioFile> repo, CategoryStore categories, string libraryPath)
    {
        _repo = repo;
        _categories = categories;
        SetLibraryPath(libraryPath);
    }

    public void SetLibraryPath(string libraryPath)
    {
        // Every "~" in the string is replaced, not only a leading one; then %VAR% references are
        // expanded. For example, "~/Music" becomes the user profile folder followed by "/Music". A
        // null path throws at Replace.
        _libraryPath = Environment.ExpandEnvironmentVariables(
            libraryPath.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    }

    /// <summary>
    /// Export all audio library data as a .zip containing:
    /// manifest.json, audio-library.json, audio/{id}.{ext} files
    /// </summary>
    public async Task<Stream> ExportAsync()
    {
        var audioFiles = await _repo.GetAllAsync();
        // The default string comparer is used here, which can give a different order from the
        // case-insensitive order CategoryStore uses when it writes its file.
        var categories = _categories.GetAll().OrderBy(x => x).ToList();

        // The stream is not disposed here; it is returned, so the caller owns it and must dispose
        // it.
        var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. The zip's central directory is
        // written only on that dispose, so the stream is complete only after this block ends.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // 1. Manifest
            var manifestEntry = zip.CreateEntry("manifest.json");
            await using (var s = manifestEntry.Open())
            {
                var manifest = new ExportManifest
                {
                    ExportedAt = DateTime.UtcNow,
                    Version = 2,
                    AudioFileCount = audioFiles.Count,
                    CategoryCount = categories.Count
                };
                // Default options write compact JSON with the property names exactly as declared.
                await JsonSerializer.SerializeAsync(s, manifest);
            }

            // 2. Library metadata
            var libEntry = zip.CreateEntry("audio-library.json");
            await using (var s = libEntry.Open())
            {
                var export = new LibraryExport
                {
                    AudioFiles = audioFiles.ToList(),
                    Categories = categories
                };
                await JsonSerializer.SerializeAsync(s, export, new JsonSerializerOptions { WriteIndented = true });
            }

            // 3. Actual audio files
            foreach (var file in audioFiles)
            {
                // A record whose audio file is missing still appears in audio-library.json but
                // gets no audio entry, so a later import reports it as missing data.
                if (!File.Exists(file.FilePath))
                    continue;

                var ext = Path.GetExtension(file.FilePath);
                var entryName = $"audio/{file.Id}{ext}";
                var entry = zip.CreateEntry(entryName);
                // These using declarations dispose both streams at the end of each iteration.
                // Create mode allows only one open entry at a time, so each entry must be closed
                // before the next CreateEntry.
                await using var entryStream = entry.Open();
                await using var fileStream = File.OpenRead(file.FilePath);
                await fileStream.CopyToAsync(entryStream);
            }
        }

        // Rewinds the stream so the caller reads from the first byte of the archive.
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Import audio library data from a .zip stream.
    /// Audio files are extracted to the library path. Existing entries are preserved (skip or overwrite).
    /// </summary>
    public async Task<ImportResult> ImportAsync(Stream zipStream, bool overwrite = false)
    {
        // leaveOpen is not set, so disposing the archive at the end of this method also disposes
        // zipStream.
        using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);

        // 1. Read library metadata
        var libEntry = zip.GetEntry("audio-library.json");
        // manifest.json is never read, so its version and counts are not checked.
        if (libEntry == null)
            return new ImportResult { Success = false, Error = "Missing audio-library.json in archive" };

        LibraryExport? export;
        await using (var s = libEntry.Open())
            export = await JsonSerializer.DeserializeAsync<LibraryExport>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (export == null)
            return new ImportResult { Success = false, Error = "Failed to parse audio-library.json" };

        int restoredFiles = 0;
        int skippedFiles = 0;
        var errors = new List<string>();

        // 2. Extract audio files
        Directory.CreateDirectory(_libraryPath);
        foreach (var audioFile in export.AudioFiles ?? new List<AudioFile>())
        {
            var ext = Path.GetExtension(audioFile.FilePath);
            // This must match ExportAsync's naming rule. The extension comes from the FilePath
            // stored in the archive, which is the path the file had at export time.
            var entryName = $"audio/{audioFile.Id}{ext}";
            var entry = zip.GetEntry(entryName);

            if (entry == null)
            {
                skippedFiles++;
                errors.Add($"Missing audio data for {audioFile.FileName}");
                continue;
            }

            var targetPath = Path.Combine(_libraryPath, $"{audioFile.Id}{ext}");

            // Skip if exists and not overwriting
            if (File.Exists(targetPath) && !overwrite)
            {
                skippedFiles++;
                continue;
            }

            // The repository is keyed by the Id formatted with "N".
            var existing = await _repo.GetAsync(audioFile.Id.ToString("N"));
            if (existing != null && !overwrite)
            {
                skippedFiles++;
                continue;
            }

            // File.Create truncates an existing file. If the copy throws, the exception escapes
            // and files restored earlier stay in place.
            await using (var s = entry.Open())
            await using (var fs = File.Create(targetPath))
                await s.CopyToAsync(fs);

            // Update file path to match new location
            audioFile.FilePath = targetPath;

            // The record is saved only after its audio has been copied, so its stored path always
            // points at the extracted file.
            await _repo.SaveAsync(audioFile);
            restoredFiles++;
        }

        // 3. Merge categories (add missing ones, don't delete existing)
        foreach (var name in export.Categories ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(name))
                await _categories.AddAsync(name);
        }

        // Success is true even when Errors is not empty. SkippedFiles counts both missing audio
        // data and existing entries that were kept.
        return new ImportResult
        {
            Success = true,
            RestoredFiles = restoredFiles,
            SkippedFiles = skippedFiles,
            Errors = errors
        };
    }

    private sealed record ExportManifest
    {
        public DateTime ExportedAt { get; init; }
        public int Version { get; init; }
        public int AudioFileCount { get; init; }
        public int CategoryCount { get; init; }
    }

    /// <summary>
    /// Serves as the shape of audio-library.json for both export and import; either list can come
    /// back null when reading an archive.
    /// </summary>
    private sealed record LibraryExport
    {
        public List<AudioFile> AudioFiles { get; init; }
        public List<string> Categories { get; init; }
    }
}

/// <summary>
/// Error is set only when the archive cannot be used at all; Errors lists problems with individual
/// files.
/// </summary>
public record ImportResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public int RestoredFiles { get; init; }
    public int SkippedFiles { get; init; }
    public List<string> Errors { get; init; } = new();
}
