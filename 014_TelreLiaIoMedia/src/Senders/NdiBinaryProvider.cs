/*
 * Finds the NDI native runtime on disk and loads it, returning the library handle and the function
 * table produced by its load export. ResolveLibraryPath tries an environment override, then
 * app-relative folders, then the data directory, then install directories from RuntimeDirs, and
 * returns the first file that exists. TryLoad takes that path, loads the library, resolves the
 * load export and calls it. LibraryNames and RuntimeDirs are lazy iterators that branch on the
 * current OS, so probing stops at the first match. MacRuntimeDirs and NdiToolApps enumerate
 * application bundles only on macOS.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Resolves and loads the NDI runtime (Processing.NDI.Lib). NDI SDK is free but not on NuGet,
/// so users install NDI Tools or the runtime-only package from ndi.video.
/// </summary>
public sealed class NdiBinaryProvider
{
    /// <summary>
    /// Root under which bin/ndi is probed, as the last app-managed location before system install
    /// directories.
    /// </summary>
    private readonly string _dataDir;
    private readonly ILogger _logger;

    public NdiBinaryProvider(string dataDir, ILogger logger)
    {
        _dataDir = dataDir;
        _logger = logger;
    }

    /// <summary>Returns a concrete library path if found, otherwise null.</summary>
    public string? ResolveLibraryPath()
    {
        // 1) explicit override
        var @override = Environment.GetEnvironmentVariable("EVLAVEL_NDI_PATH");
        // The override wins only if it names an existing file; a directory or a missing path falls
        // through to normal probing without any warning.
        if (!string.IsNullOrWhiteSpace(@override) && File.Exists(@override))
            return @override;

        // The outer loop runs over names, so every app-local location is tried for one name before
        // the next name is tried. On Windows, for example, an x64 file in the data dir beats an
        // arm64 file next to the app.
        foreach (var name in LibraryNames())
        {
            // 2) next to app
            var candidate = Path.Combine(AppContext.BaseDirectory, "ndi", name);
            if (File.Exists(candidate)) return candidate;

            // 3) per-RID under bin/ndi/<rid>
            var rid = OmtBinaryProvider.CurrentRid();
            // A null RID skips both per-RID layouts but still checks the data dir.
            if (rid is not null)
            {
                var ridCandidate = Path.Combine(AppContext.BaseDirectory, "ndi", rid, name);
                if (File.Exists(ridCandidate)) return ridCandidate;

                // 3b) native/ndi/<rid> layout
                var native = Path.Combine(AppContext.BaseDirectory, "native", "ndi", rid, name);
                if (File.Exists(native)) return native;
            }

            // 4) data dir
            var fromData = Path.Combine(_dataDir, "bin", "ndi", name);
            if (File.Exists(fromData)) return fromData;
        }

        // 5) NDI SDK / Tools install locations + env-var discovery path
        foreach (var dir in RuntimeDirs())
            foreach (var name in LibraryNames())
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }

        // TryLoad turns this null into the MissingMessage text.
        return null;
    }

    public static string MissingMessage() =>
        "NDI runtime not found. Install NDI Tools / NDI Runtime from https://ndi.video/tools/, "
        + "place Processing.NDI.Lib under {app}/ndi/, or set EVLAVEL_NDI_PATH / NDI_RUNTIME_DIR_V6.";

    /// <summary>
    /// Order sets preference: architecture-specific or unversioned names come first, then versioned
    /// fallbacks.
    /// </summary>
    private static IEnumerable<string> LibraryNames()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return "Processing.NDI.Lib.x64.dll";
            yield return "Processing.NDI.Lib.arm64.dll";
            yield return "Processing.NDI.Lib.dll";
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "libndi.dylib";
            yield return "libndi.6.dylib";
            yield return "libndi.5.dylib";
            yield return "libndi_advanced.dylib";
        }
        else
        {
            yield return "libndi.so";
            yield return "libndi.so.6";
            yield return "libndi.so.5";
        }
    }

    /// <summary>
    /// Environment-variable directories come first, newest variable first, and blank values are
    /// skipped. Nothing here checks that a directory exists; the caller's File.Exists does that.
    /// </summary>
    internal static IEnumerable<string> RuntimeDirs()
    {
        // NDI Tools / Runtime install dirs (official layout).
        foreach (var env in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5", "NDI_RUNTIME_DIR_V4" })
        {
            var v = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrWhiteSpace(v))
                yield return v;
        }

        if (OperatingSystem.IsWindows())
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            yield return Path.Combine(pf, "NDI", "NDI 6 Runtime", "v6");
            yield return Path.Combine(pf, "NDI", "NDI 5 Runtime", "v5");
            yield return Path.Combine(pf, "NDI", "NDI 6 Tools", "Runtime", "v6");
            yield return Path.Combine(pf, "NDI", "NDI 5 Tools", "Runtime", "v5");
        }
        else if (OperatingSystem.IsMacOS())
        {
            foreach (var d in MacRuntimeDirs())
                yield return d;
        }
        else
        {
            yield return "/usr/lib";
            yield return "/usr/local/lib";
            yield return "/usr/lib/x86_64-linux-gnu";
            yield return "/usr/lib/aarch64-linux-gnu";
        }
    }

    /// <summary>
    /// macOS locations to probe for libndi.dylib / libndi.6.dylib.
    /// </summary>
    internal static IEnumerable<string> MacRuntimeDirs()
    {
        // NDI Tools .app bundles put the frameworks next to the binaries.
        foreach (var app in NdiToolApps())
        {
            // These plain bundle folders are yielded even when the bundle lacks them; only the
            // framework scan below requires Frameworks to exist.
            yield return Path.Combine(app, "Contents", "Frameworks");
            yield return Path.Combine(app, "Contents", "MacOS");
            yield return Path.Combine(app, "Contents", "Resources");

            // Frameworks/<X>.framework/Versions/A/Frameworks and .../Libraries
            var frameworksDir = Path.Combine(app, "Contents", "Frameworks");
            if (Directory.Exists(frameworksDir))
            {
                string[] fws;
                // If the Frameworks folder can't be listed, only this bundle's framework
                // subfolders are skipped, not the remaining apps.
                try { fws = Directory.GetDirectories(frameworksDir, "*.framework"); }
                catch { continue; }
                foreach (var fw in fws)
                {
                    yield return Path.Combine(fw, "Versions", "A", "Frameworks");
                    yield return Path.Combine(fw, "Libraries");
                }
            }
        }

        // Fixed system paths follow all bundle locations.
        yield return "/usr/local/lib";
        yield return "/opt/homebrew/lib";

        yield return "/Library/Application Support/NDI/lib";

        yield return "/Library/Application Support/NewTek/NDI";
        yield return "/Library/NDI SDK for Apple/lib/macOS";
        yield return "/Library/NDI SDK for Apple/lib";

        yield return "/Library/Frameworks";
    }

    /// <summary>
    /// NDI applications on macOS: a few known bundles first, then any /Applications/NDI*.app.
    /// </summary>
    private static IEnumerable<string> NdiToolApps()
    {
        // The ordinal set stops a known bundle from being yielded twice when the wildcard scan
        // also matches it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var known in new[]
        {
            "/Applications/NDI Video Monitor.app",
            "/Applications/NDI Launcher.app",
            "/Applications/NDI Test Patterns.app",
            "/Applications/NDI Access Manager.app",
        })
        {
            if (Directory.Exists(known) && seen.Add(known))
                yield return known;
        }

        if (!Directory.Exists("/Applications"))
            yield break;

        string[] apps;
        // A listing failure ends the wildcard scan quietly; known bundles already yielded still
        // count.
        try { apps = Directory.GetDirectories("/Applications", "NDI*.app"); }
        catch { yield break; }
        foreach (var app in apps)
        {
            if (seen.Add(app))
                yield return app;
        }
    }

    // ---- native load (real path, for runtime) ----

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NdiLibLoad();

    /// <summary>Loads the native library and resolves NDIlib_v5_load (falling back to v4).</summary>
    public bool TryLoad(out nint library, out nint v5Table, out string? error)
    {
        // Outputs are zeroed first so that every false return leaves both library and table at
        // zero.
        library = nint.Zero;
        v5Table = nint.Zero;

        var path = ResolveLibraryPath();
        if (path is null)
        {
            error = MissingMessage();
            return false;
        }

        try
        {
            // NativeLibrary.TryLoad returns false instead of throwing, so this branch can give a
            // path-specific message.
            if (!NativeLibrary.TryLoad(path, out library))
            {
                error = $"Failed to load NDI library at '{path}'";
                return false;
            }

            // The v4 export is tried only when v5 is absent, and its pointer goes into the same
            // loadPtr.
            if (!NativeLibrary.TryGetExport(library, "NDIlib_v5_load", out var loadPtr)
                && !NativeLibrary.TryGetExport(library, "NDIlib_v4_load", out loadPtr))
            {
                // The handle is freed before returning so the library is not left loaded when no
                // table can be obtained.
                NativeLibrary.Free(library);
                library = nint.Zero;
                error = "NDIlib_v5_load export not found — install a current NDI Runtime";
                return false;
            }

            // The delegate is Cdecl, takes no arguments and returns the table pointer.
            var load = Marshal.GetDelegateForFunctionPointer<NdiLibLoad>(loadPtr);
            v5Table = load();
            // A zero table can't be used, so the library is freed and false returned.
            if (v5Table == nint.Zero)
            {
                NativeLibrary.Free(library);
                library = nint.Zero;
                error = "NDIlib_v5_load returned null";
                return false;
            }

            error = null;
            // On success the library stays loaded, and the caller holds both the handle and the
            // table.
            _logger.LogInformation("Loaded NDI runtime from {Path}", path);
            return true;
        }
        catch (Exception ex)
        {
            // Covers exceptions thrown after a successful load, such as from the load call. Free
            // is wrapped so a second failure can't replace the original error.
            if (library != nint.Zero)
            {
                try { NativeLibrary.Free(library); } catch { }
                library = nint.Zero;
            }
            error = $"NDI load failed: {ex.Message}";
            _logger.LogWarning(ex, "NDI load failed");
            return false;
        }
    }
}
