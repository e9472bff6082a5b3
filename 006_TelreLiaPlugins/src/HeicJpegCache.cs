using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using TelreLia.Core.Storage;
using Microsoft.Extensions.Logging;

namespace TelreLia.Plugins;

/// <summary>
/// Converts HEIC/HEIF images to cached JPEGs so every WebView can display
/// them — Chromium has no HEIC decoder (WebKit/macOS does), which blanked
/// Photo Gallery slides for Windows clients. Cache keys carry the source's
/// absolute path, resolution AND modification time, so re-saving a file
/// invalidates its entry automatically. Conversion uses the platform
/// transcoder: macOS <c>sips</c> (path-form args, the same argv-form rule
/// the Launch plugin uses). On non-macOS hosts conversion is unsupported
/// and throws — callers surface that as a failed load.
/// </summary>
public sealed class HeicJpegCache
{
    private static readonly HashSet<string> HeicExtensions = new(StringComparer.OrdinalIgnoreCase) { ".heic", ".heif" };

    private readonly ShowDataDirectory _showDir;
    private readonly ILogger<HeicJpegCache>? _logger;
    private readonly object _gate = new();

    public HeicJpegCache(ShowDataDirectory showDir, ILogger<HeicJpegCache>? logger = null)
    {
        _showDir = showDir;
        _logger = logger;
    }

    public static bool IsHeic(string? path) =>
        !string.IsNullOrEmpty(path) && HeicExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Deterministic cache basename for a source: SHA-256 of the absolute
    /// path (first 16 bytes, as hex) + the source's UTC write ticks, so any
    /// edit (or rename to a different path) yields a fresh entry.
    /// </summary>
    public static string BuildCacheFileName(string absoluteSourcePath, long mtimeUtcTicks)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(absoluteSourcePath)).AsSpan(0, 16)).ToLowerInvariant();
        return $"{hash}-{mtimeUtcTicks}.jpg";
    }

    /// <summary>
    /// The JPEG path under <c>{showDir}/heic-cache/</c> for a HEIC source,
    /// converting (and caching) on first use. Returns <c>null</c> for
    /// non-HEIC paths. Thread-safe; throws <see cref="InvalidOperationException"/>
    /// when conversion is unsupported or fails.
    /// </summary>
    public string? ResolveJpegPath(string sourcePath)
    {
        if (!IsHeic(sourcePath))
        {
            return null;
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("HEIC source missing", sourcePath);
        }

        // The write time is read before taking the lock, so a file re-saved during conversion
        // still gets a fresh name on the next call.
        var mtime = File.GetLastWriteTimeUtc(sourcePath).Ticks;
        var absolute = Path.GetFullPath(sourcePath);
        // Example: a source written at ticks 638500000000000000 maps to "{32 hex
        // chars}-638500000000000000.jpg"; changing either path or time changes the name.
        var dest = Path.Combine(_showDir.For("heic-cache"), BuildCacheFileName(absolute, mtime));

        // One lock per cache instance serialises all conversions, so two requests for the same
        // file never run sips against the same partial file.
        lock (_gate)
        {
            if (File.Exists(dest)) // a different mtime is a different name, so existence == valid
            {
                return dest;
            }
            if (!OperatingSystem.IsMacOS())
            {
                throw new InvalidOperationException("HEIC conversion requires macOS sips; this host cannot convert HEIC files.");
            }
            ConvertWithSips(sourcePath, dest);
            return dest;
        }
    }

    /// <summary>
    /// <c>/usr/bin/sips -s format jpeg SRC --out DEST</c>, argv-form (never a
    /// shell string, like the Launch plugin). Writes to a <c>.partial</c>
    /// first and renames only on success, so a failed/interrupted convert
    /// never leaves a corrupt cache entry.
    /// </summary>
    private void ConvertWithSips(string source, string dest)
    {
        var partial = dest + ".partial";
        try
        {
            // A leftover partial from an interrupted run would otherwise be mistaken for fresh
            // output by the existence check after sips exits.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "/usr/bin/sips",
                ArgumentList = { "-s", "format", "jpeg", source, "--out", partial },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }) ?? throw new InvalidOperationException("Failed to start sips");

            // Both pipes are redirected, so they must be drained before waiting or a chatty sips
            // could block on a full buffer.
            var stderr = process.StandardError.ReadToEnd();
            var stdout = process.StandardOutput.ReadToEnd();
            // The exit code is read even if the 60 second wait times out; ExitCode then throws
            // InvalidOperationException, which skips the first handler and reaches the
            // cleanup-only catch.
            process.WaitForExit(60_000);
            // A zero exit code alone is not trusted; the partial file must also exist before it is
            // promoted.
            if (process.ExitCode != 0 || !File.Exists(partial))
            {
                var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                _logger?.LogWarning("HEIC conversion failed for {Source}: {Detail}", source, detail.Trim());
                throw new InvalidOperationException($"sips failed to convert HEIC: {detail.Trim()}");
            }
            // The rename is the only step that creates the cache entry, so a visible entry is
            // always a completed conversion.
            File.Move(partial, dest, overwrite: true);
            _logger?.LogDebug("Cached HEIC→JPEG {Dest} from {Source}", dest, source);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            _logger?.LogWarning(ex, "HEIC conversion failed for {Source}", source);
            try
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
            catch
            {
            }
            throw;
        }
        catch
        {
            try
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
            catch
            {
            }
            throw;
        }
    }
}
