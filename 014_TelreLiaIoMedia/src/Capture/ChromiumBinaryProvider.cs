using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Capture;

/// <summary>
/// Finds the Chromium (or Chrome/Edge) executable used for headless page capture.
/// </summary>
public sealed class ChromiumBinaryProvider
{
    private readonly string _dataDir;
    private readonly ILogger _logger;

    public ChromiumBinaryProvider(string dataDir, ILogger logger)
    {
        _dataDir = dataDir;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first existing browser: TELRELIA_CHROMIUM_PATH, {app}/chromium/,
    /// {dataDir}/bin/chromium/, then the usual install paths. Null when none is found.
    /// </summary>
    public string? ResolvePath()
    {
        var @override = Environment.GetEnvironmentVariable("TELRELIA_CHROMIUM_PATH");
        if (!string.IsNullOrWhiteSpace(@override) && File.Exists(@override))
            return @override;

        foreach (var root in new[] { Path.Combine(AppContext.BaseDirectory, "chromium"), Path.Combine(_dataDir, "bin", "chromium") })
        {
            foreach (var exe in ExeNames())
            {
                var candidate = Path.Combine(root, exe);
                if (File.Exists(candidate)) return candidate;
            }
        }

        foreach (var candidate in SystemPaths())
        {
            if (File.Exists(candidate))
            {
                _logger.LogDebug("Using Chromium at {Path}", candidate);
                return candidate;
            }
        }

        return null;
    }

    public static string MissingMessage() =>
        "Chromium not found. Install Chromium (e.g. `apt-get install chromium`) or Google Chrome, "
        + "place it under {app}/chromium/, or set TELRELIA_CHROMIUM_PATH.";

    private static IEnumerable<string> ExeNames()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return "chrome.exe";
        }
        else
        {
            yield return "chromium";
            yield return "chrome";
            yield return "headless_shell";
        }
    }

    private static IEnumerable<string> SystemPaths()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                     })
            {
                yield return Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe");
                yield return Path.Combine(pf, "Chromium", "Application", "chrome.exe");
                yield return Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe");
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/Applications/Chromium.app/Contents/MacOS/Chromium";
            yield return "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome";
            yield return "/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge";
        }
        else
        {
            yield return "/usr/bin/chromium";
            yield return "/usr/bin/chromium-browser";
            yield return "/usr/bin/google-chrome";
            yield return "/usr/bin/google-chrome-stable";
            yield return "/snap/bin/chromium";
        }
    }
}
