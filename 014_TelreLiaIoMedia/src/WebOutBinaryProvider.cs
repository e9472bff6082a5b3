/*
 * Locates the BPMediaNode Desktop companion program and starts it with a URL, a source name and
 * output settings. ResolveExisting probes in a fixed order: two environment variables, companion
 * folders beside the application, the same folders under the data directory's bin folder, and last
 * a tools folder in an ancestor of the application directory for development builds.
 * CandidatePaths and Exists supply the file names tried in each folder and the rule for what
 * counts as found. TryLaunch resolves the path, lets BuildStartInfo choose how to start it, and
 * returns failures as a message string instead of throwing.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media;

public sealed class WebOutBinaryProvider
{
    /// <summary>
    /// The current folder name comes before the legacy one, so when both hold a build, the
    /// medianode build is the one found.
    /// </summary>
    private static readonly string[] CompanionFolders = ["medianode", "webout"];
    /// <summary>
    /// These are searched under "tools" in ancestor directories by TryFindRepoDevElectron, in this
    /// order.
    /// </summary>
    private static readonly string[] ToolFolders = ["evlavel-medianode", "evlavel-webout"];

    /// <summary>
    /// This is the root of the second probe stage, which looks in its "bin" subfolder.
    /// </summary>
    private readonly string _dataDir;
    private readonly ILogger _logger;

    public WebOutBinaryProvider(string dataDir, ILogger logger)
    {
        _dataDir = dataDir;
        _logger = logger;
    }

    public string? ResolveExisting()
    {
        // The first variable naming an existing file wins, so EVLAVEL_MEDIANODE_PATH overrides
        // EVLAVEL_WEBOUT_PATH. File.Exists is false for directories, so a .app bundle path given
        // here is skipped.
        foreach (var envName in new[] { "EVLAVEL_MEDIANODE_PATH", "EVLAVEL_WEBOUT_PATH" })
        {
            var env = Environment.GetEnvironmentVariable(envName);
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
            {
                return env;
            }
        }

        foreach (var folder in CompanionFolders)
        {
            foreach (var candidate in CandidatePaths(Path.Combine(AppContext.BaseDirectory, folder)))
            {
                if (Exists(candidate)) return candidate;
            }
        }

        foreach (var folder in CompanionFolders)
        {
            foreach (var candidate in CandidatePaths(Path.Combine(_dataDir, "bin", folder)))
            {
                if (Exists(candidate)) return candidate;
            }
        }

        return TryFindRepoDevElectron();
    }

    public string MissingMessage()
        => "BPMediaNode Desktop not found. Install the companion under {app}/medianode/ (legacy {app}/webout/ still works), " +
           "set EVLAVEL_MEDIANODE_PATH or EVLAVEL_WEBOUT_PATH, or build tools/evlavel-medianode (see docs/14 §4.8).";

    /// <summary>
    /// Returns null on success, or a message for the caller to show, either MissingMessage or the
    /// launch exception's text.
    /// </summary>
    public string? TryLaunch(string url, string sourceName, bool ndi = true, bool omt = true, int width = 1920, int height = 1080, int fps = 30)
    {
        var exe = ResolveExisting();
        if (exe is null)
        {
            return MissingMessage();
        }

        try
        {
            // The returned Process is not kept, so the companion runs on its own and is not
            // tracked or stopped here.
            Process.Start(BuildStartInfo(exe, url, sourceName, ndi, omt, width, height, fps));
            _logger.LogInformation("Launched BPMediaNode Desktop ({Exe}) for {Name}", exe, sourceName);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to launch BPMediaNode Desktop from {Exe}", exe);
            return "Failed to launch BPMediaNode Desktop: " + ex.Message;
        }
    }

    /// <summary>
    /// Chooses among three launch styles: a macOS bundle through `open`, a repo-dev script or
    /// electron binary, or a direct start of the executable.
    /// </summary>
    private static ProcessStartInfo BuildStartInfo(string exe, string url, string sourceName, bool ndi, bool omt, int width, int height, int fps)
    {
        // On other systems an .app path does not reach this branch and is started directly.
        if (OperatingSystem.IsMacOS() && IsMacApp(exe))
        {
            // Open .app bundles via `open`, not executing the binary inside.
            var appRoot = exe;
            // Cuts the path back to the bundle root, e.g. "/Applications/BPMediaNode
            // Desktop.app/Contents/MacOS/evlavel-medianode" becomes "/Applications/BPMediaNode
            // Desktop.app". The +4 is the length of ".app".
            var appIndex = exe.IndexOf(".app", StringComparison.OrdinalIgnoreCase);
            if (appIndex >= 0)
            {
                appRoot = exe[..(appIndex + 4)];
            }

            var open = new ProcessStartInfo
            {
                FileName = "/usr/bin/open",
                UseShellExecute = false,
                ArgumentList = { "-n", "-a", appRoot, "--args" }
            };
            AddArgs(open, url, sourceName, ndi, omt, width, height, fps);
            return open;
        }

        // Repo-dev: launch a run-dev script or the local electron binary.
        if (exe.EndsWith("run-dev.cmd", StringComparison.OrdinalIgnoreCase) ||
            exe.EndsWith("run-dev.sh", StringComparison.OrdinalIgnoreCase) ||
            exe.EndsWith("electron.cmd", StringComparison.OrdinalIgnoreCase) ||
            exe.EndsWith("electron", StringComparison.OrdinalIgnoreCase) && exe.Contains("node_modules", StringComparison.OrdinalIgnoreCase))
        {
            // For node_modules/.bin/electron, the fallback two levels up is node_modules itself,
            // so the upward search for package.json and dist/main.js is tried first.
            var workDir = FindToolsDirFromElectron(exe) ?? Path.GetDirectoryName(Path.GetDirectoryName(exe));
            // If launched run-dev script, CWD is the tool folder above scripts/.
            // Both separators are checked, so a forward-slash path to scripts/run-dev.* also
            // resets the working directory to the tool folder.
            if (exe.Contains(Path.DirectorySeparatorChar + "scripts" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                exe.Contains("/scripts/", StringComparison.OrdinalIgnoreCase))
            {
                workDir = Path.GetDirectoryName(Path.GetDirectoryName(exe));
            }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = workDir ?? Path.GetDirectoryName(exe)!,
                UseShellExecute = OperatingSystem.IsWindows() && exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            };
            // Electron started without a script needs "." as the app path, which resolves against
            // the working directory found above. Run-dev scripts are left to choose their own
            // arguments.
            if (!exe.Contains("run-dev", StringComparison.OrdinalIgnoreCase) &&
                workDir is not null && File.Exists(Path.Combine(workDir, "dist", "main.js")))
            {
                psi.ArgumentList.Add(".");
            }

            AddArgs(psi, url, sourceName, ndi, omt, width, height, fps);
            return psi;
        }

        var direct = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = OperatingSystem.IsWindows(),
            CreateNoWindow = false
        };
        AddArgs(direct, url, sourceName, ndi, omt, width, height, fps);
        return direct;
    }

    /// <summary>
    /// For the defaults this yields: --url U --name N --ndi --omt --width 1920 --height 1080 --fps
    /// 30. The --ndi and --omt flags are simply left out when disabled.
    /// </summary>
    private static void AddArgs(ProcessStartInfo psi, string url, string sourceName, bool ndi, bool omt, int width, int height, int fps)
    {
        psi.ArgumentList.Add("--url");
        psi.ArgumentList.Add(url);
        psi.ArgumentList.Add("--name");
        psi.ArgumentList.Add(sourceName);
        if (ndi) psi.ArgumentList.Add("--ndi");
        if (omt) psi.ArgumentList.Add("--omt");
        psi.ArgumentList.Add("--width");
        psi.ArgumentList.Add(width.ToString());
        psi.ArgumentList.Add("--height");
        psi.ArgumentList.Add(height.ToString());
        psi.ArgumentList.Add("--fps");
        psi.ArgumentList.Add(fps.ToString());
    }

    /// <summary>
    /// The ".app" tests ignore case, but the trailing binary names must match case exactly, so a
    /// binary path inside a bundle is only routed through `open` when it has one of these exact
    /// names.
    /// </summary>
    private static bool IsMacApp(string exe)
        => exe.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ||
           exe.Contains(".app/", StringComparison.OrdinalIgnoreCase) &&
           (exe.EndsWith("evlavel-medianode", StringComparison.Ordinal) ||
            exe.EndsWith("evlavel-webout", StringComparison.Ordinal) ||
            exe.EndsWith("BPMediaNode Desktop", StringComparison.Ordinal));

    /// <summary>
    /// This walks at most five levels, starting at the electron binary's own folder. For
    /// tools/x/node_modules/.bin/electron, the third step reaches tools/x. The path must have a
    /// directory part.
    /// </summary>
    private static string? FindToolsDirFromElectron(string electronPath)
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(electronPath)!);
        for (var i = 0; i < 5 && dir is not null; i++, dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "package.json")) &&
                File.Exists(Path.Combine(dir.FullName, "dist", "main.js")))
            {
                return dir.FullName;
            }
        }

        return null;
    }

    /// <summary>
    /// For each name, the root itself is tried before the per-tool and unpacked subfolders. On
    /// macOS, bundle locations are tried only after all plain executables.
    /// </summary>
    private static IEnumerable<string> CandidatePaths(string root)
    {
        foreach (var exe in ExeNames())
        {
            yield return Path.Combine(root, exe);
            yield return Path.Combine(root, "evlavel-medianode", exe);
            yield return Path.Combine(root, "evlavel-webout", exe);
            yield return Path.Combine(root, "win-unpacked", exe);
            yield return Path.Combine(root, "linux-unpacked", exe);
        }

        if (!OperatingSystem.IsMacOS())
        {
            yield break;
        }

        foreach (var exe in MacAppNames())
        {
            yield return Path.Combine(root, exe);
            yield return Path.Combine(root, "mac", exe);
            yield return Path.Combine(root, "mac-arm64", exe);
            var stem = Path.GetFileNameWithoutExtension(exe);
            // For "BPMediaNode Desktop.app" the stem is "BPMediaNode Desktop", the binary inside
            // the bundle.
            yield return Path.Combine(root, exe, "Contents", "MacOS", stem);
            yield return Path.Combine(root, exe, "Contents", "MacOS", "evlavel-medianode");
            yield return Path.Combine(root, exe, "Contents", "MacOS", "evlavel-webout");
        }
    }

    /// <summary>
    /// This walks up to eight ancestors of the application directory. In each tools folder it tries
    /// a packaged release first, then a run-dev script next to package.json, then a local electron
    /// binary with a built dist/main.js.
    /// </summary>
    private string? TryFindRepoDevElectron()
    {
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
            {
                foreach (var folder in ToolFolders)
                {
                    var tools = Path.Combine(dir.FullName, "tools", folder);
                    if (!Directory.Exists(tools)) continue;
                    foreach (var release in CandidatePaths(Path.Combine(tools, "release")))
                    {
                        if (Exists(release)) return release;
                    }

                    var runDev = Path.Combine(tools, "scripts", OperatingSystem.IsWindows() ? "run-dev.cmd" : "run-dev.sh");
                    if (File.Exists(runDev) && File.Exists(Path.Combine(tools, "package.json")))
                    {
                        return runDev;
                    }

                    var electron = Path.Combine(tools, "node_modules", ".bin", OperatingSystem.IsWindows() ? "electron.cmd" : "electron");
                    if (File.Exists(electron) && File.Exists(Path.Combine(tools, "dist", "main.js")))
                    {
                        return electron;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MediaNode repo-dev probe failed");
        }

        return null;
    }

    /// <summary>
    /// Files count as found; of directories, only .app bundles do.
    /// </summary>
    private static bool Exists(string path)
        => File.Exists(path) || (Directory.Exists(path) && path.EndsWith(".app", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The Windows lookup tries only .exe names, so "BPMediaNode Desktop" is probed on other
    /// systems alone.
    /// </summary>
    private static IEnumerable<string> ExeNames()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return "evlavel-medianode.exe";
            yield return "evlavel-webout.exe";
        }
        else
        {
            yield return "evlavel-medianode";
            yield return "evlavel-webout";
            yield return "BPMediaNode Desktop";
        }
    }

    /// <summary>
    /// The yield order sets the priority when more than one bundle exists in the same folder.
    /// </summary>
    private static IEnumerable<string> MacAppNames()
    {
        yield return "BPMediaNode Desktop.app";
        yield return "evlavel-medianode.app";
        yield return "evlavel-webout.app";
    }
}
