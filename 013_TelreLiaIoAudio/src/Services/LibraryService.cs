/*
 * Keeps an on-disk audio library. Each import is copied into the library folder under a fresh GUID
 * name and test-decoded, then the analysis service describes it, it is saved as an AudioFile
 * record, and background analysis is queued. Waveform and spectrogram images are built on first
 * request and cached in a ".cache" subfolder under the same GUID; delete and retry remove them
 * again. Category names come from two places, the Category field on tracks and a separate
 * CategoryStore, so renames and deletes update both. Imports, deletes, updates and retries raise
 * Changed, but category edits and cache generation save records without raising it.
 */
using TelreLia.Core.Storage;
using TelreLia.Io.Audio.Models;

namespace TelreLia.Io.Audio.Services;

public record AudioFileMetadata(
    TimeSpan Duration,
    int SampleRate,
    int Channels,
    int BitDepth,
    string ContentType
);

/// <summary>
/// GetWaveformPeaksAsync passes this through from the analysis service unchanged; this class
/// neither builds nor caches it, although delete and retry remove a peaks.json file from the cache
/// folder.
/// </summary>
public record WaveformPeaksData(
    float[][] Peaks,
    float[] Rms,
    long DurationMs,
    int SampleRate,
    int Channels,
    int SamplesPerChannel
);

public class LibraryService : ILibraryService
{
    private readonly IRepository<AudioFile> _repo;
    private readonly CategoryStore _categories;
    private readonly IAudioAnalysisService _analysisService;
    /// <summary>
    /// ImportFileAsync checks extensions case-insensitively, so ".WAV" passes; a name with no
    /// extension gives an empty string and is rejected.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".flac", ".ogg", ".aiff", ".aif", ".m4a"
    };

    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".wav"] = "audio/wav",
        [".mp3"] = "audio/mpeg",
        [".flac"] = "audio/flac",
        [".ogg"] = "audio/ogg",
        [".aiff"] = "audio/aiff",
        [".aif"] = "audio/aiff",
        [".m4a"] = "audio/mp4"
    };

    /// <summary>
    /// SetLibraryPath always sets both fields together, and the cache is always the ".cache" child.
    /// Records keep the FilePath built at import time, so changing the library path moves new
    /// imports and cache files but not paths already saved.
    /// </summary>
    private string _libraryPath;
    private string _cachePath;

    public LibraryService(IRepository<AudioFile> repo, CategoryStore categories, IAudioAnalysisService analysisService, string libraryPath)
    {
        _repo = repo;
        _categories = categories;
        _analysisService = analysisService;
        // The folders are created here, so they exist before any import or cache write.
        SetLibraryPath(libraryPath);
    }

    public void SetLibraryPath(string libraryPath)
    {
        // Every "~" in the string is replaced, not just a leading one, before environment
        // variables are expanded; "~/Audio" becomes the user profile folder followed by "/Audio".
        _libraryPath = Environment.ExpandEnvironmentVariables(libraryPath.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        _cachePath = Path.Combine(_libraryPath, ".cache");
        // CreateDirectory does nothing when the folder already exists, so calling this again is
        // harmless.
        Directory.CreateDirectory(_libraryPath);
        Directory.CreateDirectory(_cachePath);
    }

    public string LibraryPath => _libraryPath;

    /// <summary>
    /// Raised when the audio library's contents change (import, delete, metadata update).
    /// </summary>
    public event Action? Changed;

    public async Task<IEnumerable<AudioFile>> GetAllAsync(string? category = null, string? search = null)
    {
        // Filters are applied lazily to the ordered sequence and materialised by ToList. Blank or
        // whitespace-only filters are ignored.
        IEnumerable<AudioFile> files = (await _repo.GetAllAsync()).OrderBy(f => f.FileName);
        if (!String.IsNullOrWhiteSpace(category))
        {
            // Category matching is exact and case-sensitive, unlike the search below.
            files = files.Where(f => f.Category == category);
        }
        if (!String.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The trimmed term matches the file name or any non-null tag, ignoring case; a track
            // with null Tags matches only by name.
            files = files.Where(f => f.FileName.Contains(term, StringComparison.OrdinalIgnoreCase)
                                    || (f.Tags?.Any(t => t != null && t.Contains(term, StringComparison.OrdinalIgnoreCase)) ?? false));
        }
        return files.ToList();
    }

    public async Task<AudioFile?> GetByIdAsync(Guid id)
    {
        // The repository key is the GUID in "N" format (no hyphens), while stored and cached file
        // names use the default hyphenated form.
        return await _repo.GetAsync(id.ToString("N"));
    }

    public async Task<AudioFile> ImportFileAsync(Stream stream, string fileName, string contentType)
    {
        var extension = Path.GetExtension(fileName);
        if (!SupportedExtensions.Contains(extension))
        {
            throw new ArgumentException($"Unsupported file format: {extension}");
        }

        var id = Guid.NewGuid();
        // The original name is kept only in FileName. The extension keeps its case, so "kick.WAV"
        // is stored as "<guid>.WAV".
        var storedFileName = $"{id}{extension}";
        var filePath = Path.Combine(_libraryPath, storedFileName);

        // The copy is closed at the end of this block, before the decoder reopens the file.
        await using (var fileStream = File.Create(filePath))
        {
            await stream.CopyToAsync(fileStream);
        }

        // Validate the file is actually decodable and surface failures as a clean
        // validation error so the user can re-export the file.
        try
        {
            // The decoder is opened on a worker thread and disposed at once; the only thing
            // checked is that it opens.
            using var _ = await Task.Run(() => AudioDecoder.Open(filePath));
        }
        catch (Exception ex)
        {
            // The copied file is removed so that a rejected upload leaves no file without a
            // record.
            if (File.Exists(filePath)) File.Delete(filePath);
            throw new ArgumentException(
                "Unsupported audio format: the file could not be decoded. " +
                "Re-export as WAV (PCM), MP3, FLAC, or OGG. (" + ex.Message + ")",
                ex);
        }

        var metadata = await _analysisService.AnalyzeAsync(filePath);

        // FileSize is read from the stored copy. ContentType is the caller's value, not looked up
        // from the extension.
        var audioFile = new AudioFile
        {
            Id = id,
            FileName = fileName,
            FilePath = filePath,
            ContentType = contentType,
            FileSize = new FileInfo(filePath).Length,
            Duration = metadata.Duration,
            SampleRate = metadata.SampleRate,
            Channels = metadata.Channels,
            BitDepth = metadata.BitDepth,
            AnalysisStatus = AnalysisStatus.Pending
        };

        await _repo.SaveAsync(audioFile);
        // Queued only after SaveAsync, so the id given to the queue already has a stored record.
        _analysisService.QueueAnalysis(id);
        Changed?.Invoke();

        return audioFile;
    }

    /// <summary>
    /// Files are imported one after another. A failure is written to standard error and skipped, so
    /// the result can be shorter than the input and does not say which files failed.
    /// </summary>
    public async Task<IEnumerable<AudioFile>> ImportFilesAsync(IEnumerable<(Stream Stream, string FileName, string ContentType)> files)
    {
        var results = new List<AudioFile>();
        foreach (var (stream, fileName, contentType) in files)
        {
            try
            {
                results.Add(await ImportFileAsync(stream, fileName, contentType));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to import {fileName}: {ex.Message}");
            }
        }
        return results;
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        if (audioFile == null) return false;

        // Missing files are tolerated here and for the cache files, so deleting a record whose
        // audio is gone still succeeds.
        if (File.Exists(audioFile.FilePath))
        {
            File.Delete(audioFile.FilePath);
        }

        var waveformPath = GetWaveformPath(id);
        var spectrogramPath = GetSpectrogramPath(id);
        var peaksPath = GetPeaksPath(id);
        if (File.Exists(waveformPath)) File.Delete(waveformPath);
        if (File.Exists(spectrogramPath)) File.Delete(spectrogramPath);
        if (File.Exists(peaksPath)) File.Delete(peaksPath);

        // The record is removed last, after its files.
        await _repo.DeleteAsync(id.ToString("N"));
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The delegate changes the loaded record in place. The record is then saved and Changed
    /// raised, even if nothing changed; if the delegate throws, nothing is saved.
    /// </summary>
    public async Task<AudioFile?> UpdateAsync(Guid id, Action<AudioFile> update)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        if (audioFile == null) return null;

        update(audioFile);
        await _repo.SaveAsync(audioFile);
        Changed?.Invoke();
        return audioFile;
    }

    public async Task<IEnumerable<string>> GetCategoriesAsync()
    {
        // Union categories from tracks and any explicit (possibly empty) category records.
        var fromTracks = (await _repo.GetAllAsync())
            .Where(f => f.Category != null)
            .Select(f => f.Category!)
            .ToHashSet(StringComparer.Ordinal);
        var explicit_ = _categories.GetAll();
        // Distinct is ordinal, so "Drums" and "drums" both appear, while sorting ignores case.
        return fromTracks.Concat(explicit_).Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<bool> CreateCategoryAsync(string name)
    {
        // Null is treated as empty and rejected.
        var trimmed = (name ?? String.Empty).Trim();
        if (String.IsNullOrWhiteSpace(trimmed)) return false;
        return await _categories.AddAsync(trimmed);
    }

    public async Task<bool> RenameCategoryAsync(string oldName, string newName)
    {
        var oldTrim = (oldName ?? String.Empty).Trim();
        var newTrim = (newName ?? String.Empty).Trim();
        if (String.IsNullOrWhiteSpace(oldTrim) || String.IsNullOrWhiteSpace(newTrim)) return false;
        // The comparison is ordinal, so "drums" to "Drums" still goes ahead, while an identical
        // name returns true without touching anything.
        if (String.Equals(oldTrim, newTrim, StringComparison.Ordinal)) return true;

        // Update every affected track.
        await _categories.RenameAsync(oldTrim, newTrim);
        // The store is renamed first, then each track with exactly the trimmed old name is saved
        // one by one. The method returns true whatever the store reports.
        var files = await _repo.GetAllAsync();
        foreach (var file in files.Where(f => f.Category == oldTrim))
        {
            file.Category = newTrim;
            await _repo.SaveAsync(file);
        }
        return true;
    }

    public async Task<bool> DeleteCategoryAsync(string name)
    {
        var trimmed = (name ?? String.Empty).Trim();
        if (String.IsNullOrWhiteSpace(trimmed)) return false;

        var removed = await _categories.RemoveAsync(trimmed);
        var files = await _repo.GetAllAsync();
        // Clear the category on any track that used it; track itself is preserved.
        var affected = files.Where(f => f.Category == trimmed).ToList();
        foreach (var file in affected)
        {
            file.Category = null;
            await _repo.SaveAsync(file);
        }
        // True if the store held the name or any track used it, so a category that existed only on
        // tracks still reports as deleted.
        return removed || affected.Count > 0;
    }

    public async Task<WaveformPeaksData?> GetWaveformPeaksAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        if (audioFile == null) return null;

        // The path is looked up from the record so the analysis service can read the audio.
        return await _analysisService.GetWaveformPeaksAsync(id, audioFile.FilePath);
    }

    public async Task<Stream?> GetWaveformAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        if (audioFile == null) return null;

        var waveformPath = GetWaveformPath(id);
        if (!File.Exists(waveformPath))
        {
            // A missing image is generated at 800 by 100 and written as is, then classed by its
            // size on disk.
            var data = await _analysisService.GenerateWaveformAsync(audioFile.FilePath, 800, 100);
            await File.WriteAllBytesAsync(waveformPath, data);

            // Update the cached state based on what the service actually produced.
            if (IsPlaceholderWaveformFile(waveformPath))
            {
                // The marker file and WaveformGenerated=false both record a placeholder, so
                // IsWaveformPlaceholderAsync sees it either way.
                WritePlaceholderMarker(id);
                audioFile.WaveformGenerated = false;
            }
            else
            {
                ClearPlaceholderMarker(id);
                audioFile.WaveformGenerated = true;
            }
            // The record is saved only when an image was generated; a cache hit changes nothing.
            await _repo.SaveAsync(audioFile);
        }

        // The caller owns and must dispose the returned stream.
        return File.OpenRead(waveformPath);
    }

    /// <summary>
    /// Returns true when the cached waveform for this track is missing or has been
    /// flagged as a placeholder instead of real audio data.
    /// </summary>
    public async Task<bool> IsWaveformPlaceholderAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        // An unknown id returns false, not true.
        if (audioFile == null) return false;

        // The record flags are checked first, then the marker, then the image file itself.
        if (!audioFile.WaveformGenerated) return true;
        if (audioFile.AnalysisStatus == AnalysisStatus.Failed) return true;
        if (File.Exists(GetPlaceholderMarkerPath(id))) return true;

        // Also check the on-disk PNG, in case a placeholder was stored without the marker.
        var waveformPath = GetWaveformPath(id);
        if (!File.Exists(waveformPath)) return true;
        if (IsPlaceholderWaveformFile(waveformPath)) return true;

        return false;
    }

    /// <summary>
    /// Drops the cached waveform and peaks for this track, clears the placeholder
    /// state, and re-queues analysis. Returns true on success.
    /// </summary>
    public async Task<bool> RetryWaveformGenerationAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        if (audioFile == null) return false;

        var waveformPath = GetWaveformPath(id);
        var peaksPath = GetPeaksPath(id);
        // Only waveform data is dropped; a cached spectrogram is kept.
        if (File.Exists(waveformPath)) File.Delete(waveformPath);
        if (File.Exists(peaksPath)) File.Delete(peaksPath);
        ClearPlaceholderMarker(id);

        // The reset state is saved before queueing, so the analysis job starts from a Pending
        // record with no old error.
        audioFile.WaveformGenerated = false;
        audioFile.AnalysisStatus = AnalysisStatus.Pending;
        audioFile.AnalysisError = null;
        await _repo.SaveAsync(audioFile);
        _analysisService.QueueAnalysis(id);
        Changed?.Invoke();
        return true;
    }

    public async Task<Stream?> GetSpectrogramAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        if (audioFile == null) return null;

        var spectrogramPath = GetSpectrogramPath(id);
        if (!File.Exists(spectrogramPath))
        {
            // Generated at 800 by 200. Spectrograms have no placeholder check, so the flag is set
            // to true whatever was produced.
            var data = await _analysisService.GenerateSpectrogramAsync(audioFile.FilePath, 800, 200);
            await File.WriteAllBytesAsync(spectrogramPath, data);
            audioFile.SpectrogramGenerated = true;
            await _repo.SaveAsync(audioFile);
        }

        return File.OpenRead(spectrogramPath);
    }

    public async Task<Stream?> GetAudioStreamAsync(Guid id)
    {
        var audioFile = await _repo.GetAsync(id.ToString("N"));
        // Null covers both an unknown id and a record whose audio file is gone.
        if (audioFile == null || !File.Exists(audioFile.FilePath)) return null;

        return File.OpenRead(audioFile.FilePath);
    }

    /// <summary>
    /// All cache names start with the track GUID, which is how DeleteAsync and retry find them.
    /// </summary>
    private string GetWaveformPath(Guid id) => Path.Combine(_cachePath, $"{id}.waveform.png");
    private string GetSpectrogramPath(Guid id) => Path.Combine(_cachePath, $"{id}.spectrogram.png");
    private string GetPeaksPath(Guid id) => Path.Combine(_cachePath, $"{id}.peaks.json");

    private string GetPlaceholderMarkerPath(Guid id) => Path.Combine(_cachePath, $"{id}.waveform.placeholder");

    private void WritePlaceholderMarker(Guid id)
    {
        // Marker is a tiny sentinel file; presence is the signal. Content is informational.
        File.WriteAllText(GetPlaceholderMarkerPath(id), "placeholder");
    }

    private void ClearPlaceholderMarker(Guid id)
    {
        var path = GetPlaceholderMarkerPath(id);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Detects a placeholder waveform purely from the size of the on-disk PNG:
    /// a non-empty file smaller than 2 KB is treated as a placeholder.
    /// </summary>
    private static bool IsPlaceholderWaveformFile(string waveformPath)
    {
        try
        {
            var info = new FileInfo(waveformPath);
            // For example, a 1,500-byte file is a placeholder, while a 0-byte file or one of 2,048
            // bytes is not.
            return info.Length > 0 && info.Length < 2048;
        }
        catch
        {
            // If the file cannot be inspected, it counts as real data rather than a placeholder.
            return false;
        }
    }
}
