using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Capture;

/// <summary>
/// At start-up, ends Chromium processes that an earlier server run left behind (its capture
/// profiles carry the owning process id) and removes their profile folders.
/// </summary>
public sealed class ChromiumOrphanCleanupHostedService : IHostedService
{
    private readonly ILogger<ChromiumOrphanCleanupHostedService> _logger;

    public ChromiumOrphanCleanupHostedService(ILogger<ChromiumOrphanCleanupHostedService> logger)
    {
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var killed = KillOrphans();
            var removed = RemoveOrphanProfiles();
            if (killed > 0 || removed > 0)
                _logger.LogInformation("Chromium cleanup: ended {Killed} orphaned processes, removed {Removed} profiles", killed, removed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chromium orphan cleanup failed");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Ends processes whose command line names a capture profile whose owner is gone. Command lines
    /// are read from /proc, so this runs on Linux only.
    /// </summary>
    private int KillOrphans()
    {
        if (!Directory.Exists("/proc"))
            return 0;

        var marker = "--user-data-dir=" + InteractiveDisplayCaptureService.ProfileRoot + Path.DirectorySeparatorChar;
        var killed = 0;
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid) || pid == Environment.ProcessId)
                continue;

            string cmdline;
            try { cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")); }
            catch { continue; }

            var arg = cmdline.Split('\0').FirstOrDefault(a => a.StartsWith(marker, StringComparison.Ordinal));
            if (arg is null || !TryOwner(arg[marker.Length..], out var owner) || IsAlive(owner))
                continue;

            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill(entireProcessTree: true);
                killed++;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not end orphaned Chromium {Pid}", pid);
            }
        }

        return killed;
    }

    private int RemoveOrphanProfiles()
    {
        var root = InteractiveDisplayCaptureService.ProfileRoot;
        if (!Directory.Exists(root))
            return 0;

        var removed = 0;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (!TryOwner(Path.GetFileName(dir), out var owner) || IsAlive(owner))
                continue;
            try
            {
                Directory.Delete(dir, recursive: true);
                removed++;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not remove Chromium profile {Dir}", dir);
            }
        }

        return removed;
    }

    /// <summary>Reads the owner process id from a profile folder name "{pid}-{guid}".</summary>
    private static bool TryOwner(string profileName, out int owner)
    {
        var dash = profileName.IndexOf('-');
        owner = 0;
        return dash > 0 && int.TryParse(profileName[..dash], out owner);
    }

    private static bool IsAlive(int pid)
    {
        if (pid == Environment.ProcessId)
            return true;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
