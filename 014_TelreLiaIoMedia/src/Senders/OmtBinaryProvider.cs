/*
 * Locates and loads the libomt native library for the current platform. ResolveLibraryPath tries
 * an environment override first. It then tries folders under the app base directory and the data
 * directory, then common system library folders, and returns the first file that exists. TryLoad
 * loads that path and reports a message when nothing is found or loading fails. Binding exports is
 * left to the caller.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Resolves and loads the Open Media Transport runtime (libomt). It is not on NuGet, so it is
/// shipped beside the app or installed by the user.
/// </summary>
public sealed class OmtBinaryProvider
{
    private readonly string _dataDir;
    private readonly ILogger _logger;

    public OmtBinaryProvider(string dataDir, ILogger logger)
    {
        _dataDir = dataDir;
        _logger = logger;
    }

    /// <summary>
    /// The .NET runtime identifier of this process ("linux-x64", "win-arm64", "osx-arm64", ...),
    /// or null on a platform or architecture no native runtime is shipped for.
    /// </summary>
    public static string? CurrentRid()
    {
        string os;
        if (OperatingSystem.IsWindows()) os = "win";
        else if (OperatingSystem.IsMacOS()) os = "osx";
        else if (OperatingSystem.IsLinux()) os = "linux";
        else return null;

        // Only x64, arm64 and x86 get a suffix, so Linux on Arm64 yields "linux-arm64". Any other
        // architecture gives null.
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => null
        };
        return arch is null ? null : $"{os}-{arch}";
    }

    /// <summary>Returns a concrete library path if found, otherwise null.</summary>
    public string? ResolveLibraryPath()
    {
        var @override = Environment.GetEnvironmentVariable("TELRELIA_OMT_PATH");
        // An override naming a file that does not exist is ignored, and the normal search
        // continues.
        if (!string.IsNullOrWhiteSpace(@override) && File.Exists(@override))
            return @override;

        var rid = CurrentRid();
        // Names form the outer loop, so on Windows every location is tried for libomt.dll before
        // any for omt.dll. The RID-specific folders are added only when the RID is known.
        foreach (var name in LibraryNames())
        {
            var candidates = new List<string>
            {
                Path.Combine(AppContext.BaseDirectory, "omt", name),
                Path.Combine(AppContext.BaseDirectory, name),
            };
            if (rid is not null)
            {
                candidates.Add(Path.Combine(AppContext.BaseDirectory, "omt", rid, name));
                candidates.Add(Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native", name));
            }
            candidates.Add(Path.Combine(_dataDir, "bin", "omt", name));

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
        }

        // System folders are searched only after all app and data locations fail. On Windows this
        // list is empty.
        foreach (var dir in SystemDirs())
            foreach (var name in LibraryNames())
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }

        return null;
    }

    public static string MissingMessage() =>
        "OMT runtime not found. Place libomt under {app}/omt/ or set TELRELIA_OMT_PATH.";

    /// <summary>Loads the native library; the caller binds the exports it needs.</summary>
    public bool TryLoad(out nint library, out string? error)
    {
        library = nint.Zero;
        var path = ResolveLibraryPath();
        if (path is null)
        {
            error = MissingMessage();
            return false;
        }

        // A file that exists but fails to load gives an error naming its path.
        if (!NativeLibrary.TryLoad(path, out library))
        {
            error = $"Failed to load OMT library at '{path}'";
            return false;
        }

        error = null;
        _logger.LogInformation("Loaded OMT runtime from {Path}", path);
        return true;
    }

    private static IEnumerable<string> LibraryNames()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return "libomt.dll";
            yield return "omt.dll";
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "libomt.dylib";
        }
        else
        {
            yield return "libomt.so";
        }
    }

    private static IEnumerable<string> SystemDirs()
    {
        if (OperatingSystem.IsWindows())
            yield break;
        yield return "/usr/local/lib";
        yield return "/usr/lib";
        if (OperatingSystem.IsMacOS())
            yield return "/opt/homebrew/lib";
        else
        {
            // Every non-macOS system that reaches here, not only Linux, gets both multiarch
            // folders.
            yield return "/usr/lib/x86_64-linux-gnu";
            yield return "/usr/lib/aarch64-linux-gnu";
        }
    }
}
