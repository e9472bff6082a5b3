namespace TelreLia.Io.Audio.Services;

/// <summary>Metadata probing, waveform/spectrogram images and the background analysis queue.</summary>
public interface IAudioAnalysisService
{
    /// <summary>Moves the image and peaks cache to <paramref name="cachePath"/>.</summary>
    void SetCachePath(string cachePath);

    /// <summary>Duration, rate, channels and content type of a file.</summary>
    Task<AudioFileMetadata> AnalyzeAsync(string filePath);

    /// <summary>Waveform PNG of a file.</summary>
    Task<byte[]> GenerateWaveformAsync(string filePath, int width = 800, int height = 100);

    /// <summary>Spectrogram PNG of a file.</summary>
    Task<byte[]> GenerateSpectrogramAsync(string filePath, int width = 800, int height = 200);

    /// <summary>Per-channel peaks and RMS, cached per file id.</summary>
    Task<WaveformPeaksData?> GetWaveformPeaksAsync(Guid id, string filePath);

    /// <summary>Queues a library file for background analysis.</summary>
    void QueueAnalysis(Guid audioFileId);
}
