/*
 * Tests the LiveKit sidecar manager end to end through an IntercomE2ERig started with startSidecar
 * false, so each test drives the manager itself. The first test starts the server and checks the
 * pid file and the generated yaml. It then kills the process, waits until a new process id is
 * reported Running, stops the server, and checks the pid file is gone and the process has exited.
 * The second test holds the port with a listener so the server cannot bind, waits for Unhealthy,
 * and expects a channel join to answer 503 with both failure texts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

public sealed class LiveKitSidecarE2ETests
{
    /// <summary>
    /// Polls every 50 ms until the condition holds. The condition is checked first, so one that is
    /// already true returns at once even when within is zero; past the deadline the Assert fails
    /// the test.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, TimeSpan within, string what)
    {
        var deadline = DateTime.UtcNow + within;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task The_manager_starts_the_server_restarts_it_when_it_dies_and_stops_it()
    {
        await using var rig = await IntercomE2ERig.StartAsync(startSidecar: false);

        // StatusMessage is the assertion message, so a failed start shows the manager's own
        // reason.
        Assert.True(await rig.Manager.StartAsync(rig.Intercom.Settings, rig.Credentials), rig.Manager.StatusMessage);
        Assert.Equal(LiveKitStatus.Running, rig.Manager.Status);
        var first = rig.Manager.ProcessId!.Value;
        // The pid file must hold exactly the decimal process id, with no trailing text.
        Assert.Equal(first.ToString(), File.ReadAllText(Path.Combine(rig.Dir, "livekit.pid")));
        Assert.Contains($"port: {rig.Port}", File.ReadAllText(Path.Combine(rig.Dir, "livekit.yaml")));
        // The server took its keys from the yaml: the room service's admin token is accepted.
        Assert.Empty(await rig.RoomService.ListRoomsAsync());

        // Killing the process outside the manager acts as a crash; the using releases only the
        // Process handle.
        using (var process = Process.GetProcessById(first))
            process.Kill();
        // Both checks are needed: a new pid that is not yet Running keeps waiting, and so does
        // Running still reported under the old pid.
        await UntilAsync(() => rig.Manager.ProcessId is { } pid && pid != first && rig.Manager.Status == LiveKitStatus.Running,
            TimeSpan.FromSeconds(15), "the restart");
        // A second empty listing shows the restarted server still accepts the same admin token.
        Assert.Empty(await rig.RoomService.ListRoomsAsync());

        var second = rig.Manager.ProcessId!.Value;
        await rig.Manager.StopAsync();
        Assert.Equal(LiveKitStatus.Disabled, rig.Manager.Status);
        Assert.Null(rig.Manager.ProcessId);
        Assert.False(File.Exists(Path.Combine(rig.Dir, "livekit.pid")));
        // GetProcessById throws ArgumentException when no process has that id, so this shows
        // StopAsync left the server exited.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(second));
    }

    [Fact]
    public async Task A_server_that_cannot_bind_its_port_leaves_joins_answering_503_with_its_complaint()
    {
        // Port 0 lets the OS pick a free port, and the started listener keeps it occupied so the
        // sidecar's bind fails.
        using var squatter = new TcpListener(IPAddress.Any, 0);
        squatter.Start();
        await using var rig = await IntercomE2ERig.StartAsync(startSidecar: false, port: ((IPEndPoint)squatter.LocalEndpoint).Port);
        var channel = await rig.Intercom.CreateChannelAsync("Stage", "voice", null, null);
        // Creating the channel starts the sidecar in the background; a join while it starts is let through.
        await UntilAsync(() => rig.Manager.Status == LiveKitStatus.Unhealthy, TimeSpan.FromSeconds(15), "the failed start");

        var (result, error, status) = await rig.Intercom.JoinChannelAsync(channel.Id, "ana", null, null, "127.0.0.1");

        Assert.Null(result);
        Assert.Equal(503, status);
        Assert.Contains("did not become healthy", error);
        // The bind error is matched ignoring case, alongside the health text checked above.
        Assert.Contains("address already in use", error, StringComparison.OrdinalIgnoreCase);
    }
}
