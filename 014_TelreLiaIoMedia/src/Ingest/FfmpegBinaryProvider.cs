using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Finds the ffmpeg executable used by URL ingest. ffmpeg is not bundled: it comes from the
/// system's packages, an app-local copy or an explicit path.
/// </summary>
public sealed class FfmpegBinaryProvider
{
    private readonly string _dataDir;
    private readonly ILogger _logger;

    public FfmpegBinaryProvider(string dataDir, ILogger logger)
    {
        _dataDir = dataDir;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first existing ffmpeg: TELRELIA_FFMPEG_PATH, {app}/ffmpeg/, {dataDir}/bin/ffmpeg/,
    /// the PATH, then the usual install folders. Null when none is found.
    /// </summary>
    public string? ResolvePath()
    {
        var @override = Environment.GetEnvironmentVariable("TELRELIA_FFMPEG_PATH");
        if (!string.IsNullOrWhiteSpace(@override) && File.Exists(@override))
            return @override;

        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (var dir in CandidateDirs())
        {
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate))
            {
                _logger.LogDebug("Using ffmpeg at {Path}", candidate);
                return candidate;
            }
        }

        return null;
    }

    public static string MissingMessage() =>
        "ffmpeg not found. Install ffmpeg (e.g. `apt-get install ffmpeg`), place it under {app}/ffmpeg/, "
        + "or set TELRELIA_FFMPEG_PATH.";

    private IEnumerable<string> CandidateDirs()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        yield return Path.Combine(_dataDir, "bin", "ffmpeg");

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return dir;

        if (OperatingSystem.IsWindows())
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin");
        }
        else
        {
            yield return "/usr/bin";
            yield return "/usr/local/bin";
            yield return "/opt/homebrew/bin";
        }
    }
}
