using TelreLia.Io.Audio.Models;

namespace TelreLia.Io.Audio.Services;

/// <summary>The audio library: imported files, their metadata, categories and derived images.</summary>
public interface ILibraryService
{
    /// <summary>Raised when the library's contents change.</summary>
    event Action? Changed;

    /// <summary>Folder the audio files are stored in.</summary>
    string LibraryPath { get; }

    /// <summary>Moves the library to <paramref name="libraryPath"/>.</summary>
    void SetLibraryPath(string libraryPath);

    /// <summary>Files, optionally filtered by category and a name/tag search.</summary>
    Task<IEnumerable<AudioFile>> GetAllAsync(string? category = null, string? search = null);

    /// <summary>The file with <paramref name="id"/>, or null.</summary>
    Task<AudioFile?> GetByIdAsync(Guid id);

    /// <summary>Stores, validates and registers one uploaded file.</summary>
    Task<AudioFile> ImportFileAsync(Stream stream, string fileName, string contentType);

    /// <summary>Imports several files, skipping the ones that fail.</summary>
    Task<IEnumerable<AudioFile>> ImportFilesAsync(IEnumerable<(Stream Stream, string FileName, string ContentType)> files);

    /// <summary>Removes a file and its cached images.</summary>
    Task<bool> DeleteAsync(Guid id);

    /// <summary>Applies <paramref name="update"/> to a file and saves it.</summary>
    Task<AudioFile?> UpdateAsync(Guid id, Action<AudioFile> update);

    /// <summary>All category names.</summary>
    Task<IEnumerable<string>> GetCategoriesAsync();

    /// <summary>Adds a category.</summary>
    Task<bool> CreateCategoryAsync(string name);

    /// <summary>Renames a category on the list and on every file.</summary>
    Task<bool> RenameCategoryAsync(string oldName, string newName);

    /// <summary>Removes a category and clears it from every file.</summary>
    Task<bool> DeleteCategoryAsync(string name);

    /// <summary>Per-channel waveform peaks of a file.</summary>
    Task<WaveformPeaksData?> GetWaveformPeaksAsync(Guid id);

    /// <summary>Waveform PNG of a file.</summary>
    Task<Stream?> GetWaveformAsync(Guid id);

    /// <summary>True when the file's waveform is missing or a placeholder.</summary>
    Task<bool> IsWaveformPlaceholderAsync(Guid id);

    /// <summary>Drops the cached waveform and queues the analysis again.</summary>
    Task<bool> RetryWaveformGenerationAsync(Guid id);

    /// <summary>Spectrogram PNG of a file.</summary>
    Task<Stream?> GetSpectrogramAsync(Guid id);

    /// <summary>The stored audio file's bytes.</summary>
    Task<Stream?> GetAudioStreamAsync(Guid id);
}
