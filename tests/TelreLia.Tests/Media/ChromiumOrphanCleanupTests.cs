/*
 * Checks that ChromiumOrphanCleanupHostedService, when started, ends browser processes whose
 * profile folder is named for a process id that no longer exists, deletes that folder, and keeps a
 * folder named for the running test process. Profile folders sit under telrelia-chromium in the
 * temp directory as "<owner pid>-<guid>". The leftover browser is a shell whose command line
 * carries --user-data-dir pointing at the orphaned profile, so the cleanup can match it only by
 * reading its arguments.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Media.Capture;

namespace TelreLia.Tests.Media;

public sealed class ChromiumOrphanCleanupTests
{
    /// <summary>A fact that runs on Linux only, where the cleanup reads processes from /proc; skipped with the reason elsewhere.</summary>
    private sealed class LinuxFactAttribute : FactAttribute
    {
        public LinuxFactAttribute()
        {
            if (!OperatingSystem.IsLinux()) Skip = "The orphan cleanup finds browser processes through /proc, which only Linux has";
        }
    }

    [LinuxFact]
    public async Task Cleanup_EndsProcessesAndProfilesOfADeadOwnerOnly()
    {
        var root = Path.Combine(Path.GetTempPath(), "telrelia-chromium");
        var deadOwner = DeadPid();
        var orphanProfile = Path.Combine(root, $"{deadOwner}-{Guid.NewGuid():N}");
        var ownProfile = Path.Combine(root, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(orphanProfile);
        Directory.CreateDirectory(ownProfile);

        // A stand-in for a leftover browser: its command line names the orphaned profile.
        var psi = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "sleep 30", "--user-data-dir=" + orphanProfile } };
        // The arguments after the -c script become positional parameters the shell never uses, so
        // they only appear in the process's command line for the cleanup to find.
        using var orphan = Process.Start(psi)!;
        try
        {
            await new ChromiumOrphanCleanupHostedService(NullLogger<ChromiumOrphanCleanupHostedService>.Instance)
                .StartAsync(CancellationToken.None);

            Assert.True(orphan.WaitForExit(5000));
            Assert.False(Directory.Exists(orphanProfile));
            Assert.True(Directory.Exists(ownProfile));
        }
        finally
        {
            // Kills the shell only if the cleanup did not, so a failing test leaves no sleeping
            // process behind.
            if (!orphan.HasExited) orphan.Kill(true);
            Directory.Delete(ownProfile, true);
        }
    }

    private static int DeadPid()
    {
        // Walks down from a high pid until one has no /proc entry, giving an owner id that is not
        // running.
        for (var pid = 4_000_000; ; pid--)
            if (!Directory.Exists($"/proc/{pid}"))
                return pid;
    }
}
