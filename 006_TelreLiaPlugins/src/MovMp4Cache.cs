using System.Diagnostics;
using TelreLia.Core.Storage;
using Microsoft.Extensions.Logging;

namespace TelreLia.Plugins;

/// <summary>
/// Remuxes QuickTime <c>.mov</c> clips into cached <c>.mp4</c> files (streams copied, no
/// re-encode) so every WebView can play them. Cache names follow <see cref="HeicJpegCache"/>:
/// the source's absolute path and write time, so an edited source gets a fresh entry. Uses
/// <c>ffmpeg</c> from the PATH; a missing or failing ffmpeg throws.
/// </summary>
public sealed class MovMp4Cache
{
    private readonly ShowDataDirectory _showDir;
    private readonly ILogger<MovMp4Cache>? _logger;
    private readonly object _gate = new();

    public MovMp4Cache(ShowDataDirectory showDir, ILogger<MovMp4Cache>? logger = null)
    {
        _showDir = showDir;
        _logger = logger;
    }

    public static bool IsMov(string? path) =>
        !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".mov", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The MP4 path under <c>{showDir}/mov-cache/</c> for a .mov source, remuxing on first use;
    /// null for other paths. Throws <see cref="InvalidOperationException"/> when the remux fails.
    /// </summary>
    public string? ResolveMp4Path(string sourcePath)
    {
        if (!IsMov(sourcePath))
        {
            return null;
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("MOV source missing", sourcePath);
        }

        var mtime = File.GetLastWriteTimeUtc(sourcePath).Ticks;
        var absolute = Path.GetFullPath(sourcePath);
        var name = Path.ChangeExtension(HeicJpegCache.BuildCacheFileName(absolute, mtime), ".mp4");
        var dest = Path.Combine(_showDir.For("mov-cache"), name);
        lock (_gate)
        {
            if (File.Exists(dest))
            {
                return dest;
            }
            Remux(sourcePath, dest);
            return dest;
        }
    }

    /// <summary><c>ffmpeg -i SRC -c copy -movflags +faststart DEST</c> into a partial file, renamed on success.</summary>
    private void Remux(string source, string dest)
    {
        var partial = dest + ".partial.mp4";
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "ffmpeg",
                ArgumentList = { "-nostdin", "-y", "-v", "error", "-i", source, "-c", "copy", "-movflags", "+faststart", partial },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }) ?? throw new InvalidOperationException("Failed to start ffmpeg");
            var stderrTask = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(120_000))
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException("ffmpeg timed out remuxing MOV");
            }
            var stderr = stderrTask.GetAwaiter().GetResult();
            if (process.ExitCode != 0 || !File.Exists(partial))
            {
                throw new InvalidOperationException($"ffmpeg failed to remux MOV: {stderr.Trim()}");
            }
            File.Move(partial, dest, overwrite: true);
            _logger?.LogDebug("Cached MOV→MP4 {Dest} from {Source}", dest, source);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "MOV remux failed for {Source}", source);
            try { File.Delete(partial); } catch { }
            throw ex as InvalidOperationException ?? new InvalidOperationException($"MOV remux failed: {ex.Message}", ex);
        }
    }
}
