namespace TelreLia.Core.Audio;

/// <summary>Searches and downloads items from a cloud sound-effects library.</summary>
public interface ICloudSfxLibraryProvider
{
    /// <summary>
    /// Search and download are separate so results can be browsed before fetching audio by itemId.
    /// </summary>
    Task<CloudSfxSearchResult> SearchAsync(CloudSfxSearchQuery query, CancellationToken ct = default);
    Task<CloudSfxDownload> DownloadAsync(string itemId, CancellationToken ct = default);
}
