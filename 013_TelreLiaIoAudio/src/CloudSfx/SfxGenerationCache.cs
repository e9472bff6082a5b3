using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.CloudSfx;

/// <summary>
/// Stash of generated SFX audio bytes, kept as temp files in the cache directory.
/// Each entry records the prompt, text, voice and source endpoint next to the
/// audio file so callers can save or play it later.
///
/// Files older than <see cref="MaxAge"/> are swept whenever the cache directory
/// is set (at construction and on <see cref="SetCacheDir"/>).
/// </summary>
public sealed class SfxGenerationCache
{
    /// <summary>
    /// The sweep compares each file's last write time against now minus this age, so an entry can
    /// outlive its file and then reads as missing.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Ids are generated as lowercase hex, so the case-insensitive lookup only matters for ids
    /// typed or passed back in another case.
    /// </summary>
    private readonly ConcurrentDictionary<string, SfxGenerationEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private string _cacheDir;
    private readonly ILogger<SfxGenerationCache> _logger;

    public SfxGenerationCache(string cacheDir, ILogger<SfxGenerationCache> logger)
    {
        _cacheDir = cacheDir;
        _logger = logger;
        // The directory has to exist before the sweep enumerates it; otherwise the sweep would
        // just log a warning.
        Directory.CreateDirectory(_cacheDir);
        SweepOldFiles();
    }

    /// <summary>
    /// Swap the cache directory when the show data folder changes.
    /// </summary>
    public void SetCacheDir(string cacheDir)
    {
        _cacheDir = cacheDir;
        Directory.CreateDirectory(_cacheDir);
        // Entries point at files in the old directory, so they are dropped rather than carried
        // over; those files are left where they are.
        _entries.Clear();
        SweepOldFiles();
    }

    public async Task<SfxGenerationEntry> AddAsync(
        string type,
        byte[] audioData,
        string contentType,
        string endpointId,
        string? prompt,
        string? text,
        string? voiceId,
        string? suggestedFileName,
        CancellationToken ct = default)
    {
        // The "N" format gives 32 hex digits with no dashes, which keeps the file name free of
        // path-hostile characters.
        var id = Guid.NewGuid().ToString("N");
        var ext = ExtensionFor(contentType);
        var path = Path.Combine(_cacheDir, id + ext);
        await File.WriteAllBytesAsync(path, audioData, ct);
        var entry = new SfxGenerationEntry(
            id, type, path, contentType, endpointId,
            prompt, text, voiceId, suggestedFileName,
            DateTime.UtcNow);
        // The entry is recorded only after the write completes, so a cancelled or failed write
        // leaves no entry behind, though a partial file may remain until the sweep.
        _entries[id] = entry;
        return entry;
    }

    public SfxGenerationEntry? Get(string id)
    {
        if (!_entries.TryGetValue(id, out var entry)) return null;
        // An entry whose file was swept or removed by hand reports as absent, not as a dangling
        // path.
        if (!File.Exists(entry.FilePath)) return null;
        return entry;
    }

    public bool Delete(string id)
    {
        // The entry is removed even when the file delete fails, so the method returns true whether
        // or not the file was actually deleted.
        if (!_entries.TryRemove(id, out var entry)) return false;
        try { if (File.Exists(entry.FilePath)) File.Delete(entry.FilePath); }
        catch (IOException) { /* still locked by a player; the age sweep will get it */ }
        return true;
    }

    /// <summary>
    /// Write raw audio bytes to a temp file (no metadata entry). Used for one-shot
    /// preview plays where the audio is played immediately and we don't want to
    /// pollute the stash with an entry.
    /// </summary>
    public async Task<string> WriteTransientAsync(byte[] data, string contentType, CancellationToken ct = default)
    {
        var ext = ExtensionFor(contentType);
        // The "preview-" prefix only marks these files in the directory; they have no entry and
        // are removed only by the age sweep.
        var path = Path.Combine(_cacheDir, "preview-" + Guid.NewGuid().ToString("N") + ext);
        await File.WriteAllBytesAsync(path, data, ct);
        return path;
    }

    /// <summary>
    /// Map a MIME content-type returned by audio providers to a file extension
    /// the audio decoder can sniff. Falls back to .mp3.
    /// </summary>
    public static string ExtensionFor(string contentType) => contentType switch
    {
        "audio/ogg" => ".ogg",
        "audio/wav" or "audio/x-wav" or "audio/wave" => ".wav",
        "audio/flac" => ".flac",
        _ => ".mp3",
    };

    private void SweepOldFiles()
    {
        try
        {
            var cutoff = DateTime.UtcNow - MaxAge;
            foreach (var f in Directory.EnumerateFiles(_cacheDir))
            {
                try
                {
                    // Age comes from the last write time, so a file rewritten in place restarts
                    // its 24 hours.
                    var stamp = File.GetLastWriteTimeUtc(f);
                    if (stamp < cutoff) File.Delete(f);
                }
                catch (IOException) { /* in use; skip */ }
            }
        }
        catch (Exception ex)
        {
            // Only directory-level failures reach here; per-file IO errors are skipped quietly
            // inside the loop.
            _logger.LogWarning(ex, "SFX cache sweep failed for {Dir}", _cacheDir);
        }
    }
}

/// <summary>
/// Thin wrapper around <see cref="Services.IPlayerService"/> scoped to the SFX preview
/// flow. Plays generated audio on a target output and tags the player so the
/// preview can be stopped by tag.
/// </summary>
public sealed class SfxPreviewService
{
    /// <summary>
    /// Every preview shares this one tag, so StopAsync stops all running previews, not just the
    /// latest.
    /// </summary>
    private const string PreviewTag = "sfx-preview";
    private readonly Services.IPlayerService _players;

    public SfxPreviewService(Services.IPlayerService players)
    {
        _players = players;
    }

    public Task<Core.Audio.Player> PlayFileAsync(string filePath, string outputSinkId)
    {
        return _players.PlayAsync(new Core.Audio.PlayRequest
        {
            FileName = filePath,
            OutputSinkId = outputSinkId,
            PlayerTag = PreviewTag,
        });
    }

    public Task StopAsync() => _players.StopByTagAsync(PreviewTag);
}
