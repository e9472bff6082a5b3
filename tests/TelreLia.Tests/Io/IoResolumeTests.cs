using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;
using TelreLia.Io.Resolume;
using Tc = TelreLia.Core.Timecode.Timecode;

namespace TelreLia.Tests.Io;

public sealed class IoResolumeTests
{
    /// <summary>
    /// Shared limit for Eventually. The endpoint syncs in the background, so these tests poll for
    /// each outcome instead of checking it once.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static ResolumeRestClient Client(HttpClient http) => new(http, NullLogger<ResolumeRestClient>.Instance);

    /// <summary>
    /// Polls every 20 ms until the condition holds, then throws a TimeoutException that names the
    /// awaited step, so a failure shows which step stalled.
    /// </summary>
    private static async Task Eventually(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Running_slot_resumes_and_seeks_the_mapped_clip_then_pausing_the_slot_pauses_it()
    {
        await using var resolume = await ResolumeStandIn.StartAsync();
        resolume.Change(r => r[1, 2].Connected = "Connected");
        var slots = new TimecodeSlotManager();
        var slot = slots.CreateSlot("Main", FrameRate.Fps25);
        // 12 s falls inside the mapping's 10 s to 20 s window.
        slots.GotoTimecode(slot.Id, new Tc(0, 0, 12, 0));
        slots.StartSlot(slot.Id);
        using var http = new HttpClient();
        var mapping = new ClipMapping { Id = "m1", Layer = 1, Clip = 2, WindowStartMs = 10_000, WindowLengthMs = 10_000, MediaOffsetMs = 500 };
        await using var endpoint = new ResolumeRestEndpoint(slots, Client(http), "127.0.0.1", resolume.Port, clipMappings: [mapping]);

        await endpoint.OpenAsync();

        // 12 s on the slot is 2 s into the window, plus the 0.5 s media offset; the seek leads by
        // the measured round trip, so it lands within the endpoint's 100 ms drift tolerance.
        await Eventually(() => resolume.Read(r => r[1, 2].Direction == ">" && Math.Abs(r[1, 2].PositionMs - 2_500) <= 100), "resume and seek");
        await Eventually(() => endpoint.GetLiveStates().Any(s => s.MappingId == "m1" && s.State == ClipSyncState.InSync), "in sync");
        Assert.Equal(EndpointHealthState.Healthy, endpoint.Health.State);

        slots.PauseSlot(slot.Id);
        await Eventually(() => resolume.Read(r => r[1, 2].Direction == "||"), "pause");
        // Only the mapped clip is driven, so clip 1 on the same layer must never get connected.
        Assert.Equal("Disconnected", resolume.Read(r => r[1, 1].Connected));
    }

    [Fact]
    public async Task Paused_slot_auto_connects_and_parks_the_clip_once_and_respects_an_operator_disconnect()
    {
        await using var resolume = await ResolumeStandIn.StartAsync();
        // The clip starts out playing forward, so parking it has to pause it as well as seek it.
        resolume.Change(r => r[2, 1].Direction = ">");
        var slots = new TimecodeSlotManager();
        var slot = slots.CreateSlot("Main", FrameRate.Fps25);
        slots.GotoTimecode(slot.Id, new Tc(0, 0, 15, 0));
        slots.PauseSlot(slot.Id);
        using var http = new HttpClient();
        var mapping = new ClipMapping { Id = "m2", Layer = 2, Clip = 1, WindowStartMs = 10_000, WindowLengthMs = 20_000, AutoConnectClip = true };
        await using var endpoint = new ResolumeRestEndpoint(slots, Client(http), "127.0.0.1", resolume.Port, clipMappings: [mapping]);

        await endpoint.OpenAsync();

        // 15 s on the slot minus the 10 s window start, with no media offset, gives exactly 5_000
        // ms. A paused slot does not move, so the match is exact.
        await Eventually(() => resolume.Read(r => r[2, 1] is { Connected: "Connected", Direction: "||", PositionMs: 5_000 }), "connect and park");
        resolume.Change(r => r[2, 1].Connected = "Disconnected");
        // Counting reads before the disconnect and then waiting for one more proves that at least
        // one full cycle ran after the operator's change.
        var reads = resolume.Requests.Count(q => q == "GET /api/v1/composition/layers/2/clips/1");
        await Eventually(() => resolume.Requests.Count(q => q == "GET /api/v1/composition/layers/2/clips/1") > reads, "another read");
        // Exactly one connect: the auto-connect happens once and is not repeated after the
        // operator disconnects.
        Assert.Equal(1, resolume.Requests.Count(q => q == "POST /api/v1/composition/layers/2/clips/1/connect"));
        Assert.Equal("Disconnected", resolume.Read(r => r[2, 1].Connected));
    }

    [Fact]
    public async Task An_unreachable_host_degrades_the_endpoint()
    {
        int port;
        // Binding port 0 and releasing it at once yields a loopback port with no listener, so the
        // endpoint's requests are refused.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        var slots = new TimecodeSlotManager();
        slots.StartSlot(slots.CreateSlot("Main", FrameRate.Fps25).Id);
        using var http = new HttpClient();
        var mapping = new ClipMapping { Layer = 1, Clip = 1, WindowLengthMs = 60_000 };
        await using var endpoint = new ResolumeRestEndpoint(slots, Client(http), "127.0.0.1", port, clipMappings: [mapping]);

        await endpoint.OpenAsync();

        await Eventually(() => endpoint.Health.State == EndpointHealthState.Degraded, "degraded health");
        Assert.False(endpoint.ConnectionStatus!.Reachable);
        // The single mapping gives exactly one live state.
        Assert.Equal(ClipSyncState.Unreachable, endpoint.GetLiveStates().Single().State);
    }

    [Fact]
    public async Task Direct_control_reads_the_composition_and_triggers_and_clears_clips_columns_and_layers()
    {
        await using var resolume = await ResolumeStandIn.StartAsync();
        using var http = new HttpClient();
        await using var endpoint = new ResolumeRestEndpoint(new TimecodeSlotManager(), Client(http), "127.0.0.1", resolume.Port);

        Assert.Equal("Arena", await endpoint.TestConnectionAsync());
        var composition = await endpoint.GetCompositionAsync();
        Assert.Equal("Show", composition.Name);
        Assert.True(composition.Decks.Single().Selected);
        Assert.Equal(["Layer 1", "Layer 2"], composition.Layers.Select(l => l.Name));
        Assert.Equal(["L2C1", "L2C2", "L2C3"], composition.Layers[1].Clips.Select(c => c.Name));
        Assert.Equal(3, composition.Columns.Count);

        await endpoint.TriggerClipAsync(1, 3);
        Assert.Equal(ClipConnectedState.Connected, (await endpoint.GetClipStateAsync(1, 3)).Connected);

        // A column connect disconnects every connected clip in each layer, so clip 3 on layer 1,
        // triggered above, goes back to Disconnected.
        await endpoint.TriggerColumnAsync(2);
        Assert.Equal(["Disconnected", "Connected", "Disconnected"], resolume.Read(r => r.Layers[0].Select(c => c.Connected).ToArray()));
        // Columns are 0-based in the composition, so index 1 is column 2.
        Assert.Equal(ClipConnectedState.Connected, (await endpoint.GetCompositionAsync()).Columns[1].Connected);

        await endpoint.ClearLayerAsync(1);
        Assert.Equal("Disconnected", resolume.Read(r => r[1, 2].Connected));
        await endpoint.ClearCompositionAsync();
        Assert.DoesNotContain(resolume.Read(r => r.Layers.SelectMany(l => l).Select(c => c.Connected).ToArray()), s => s == "Connected");
        // A cleared clip reads Empty, which is different from Disconnected.
        await endpoint.ClearClipAsync(2, 1);
        Assert.Equal(ClipConnectedState.Empty, (await endpoint.GetClipStateAsync(2, 1)).Connected);

        await Assert.ThrowsAsync<HttpRequestException>(() => endpoint.TriggerClipAsync(9, 9));
    }

    [Fact]
    public void Sync_rules_gate_on_latency_project_forward_readings_and_flag_targets_past_the_clip()
    {
        var mapping = new ClipMapping { WindowStartMs = 10_000, WindowLengthMs = 10_000, MediaOffsetMs = 500, OffsetOverrideMs = -40 };
        var config = new ResolumeConfiguration { GlobalOffsetMs = 1_000, GlobalDriftToleranceMs = 40, ClipMappings = [mapping] };
        ResolumeClipState Clip(double position, double duration = 60_000) =>
            new() { Connected = ClipConnectedState.Connected, PositionMs = position, DurationMs = duration, PlayDirection = ClipPlayDirection.Forward };

        // The override replaces the global offset: 12000 - 10000 + 500 - 40.
        var lagging = ResolumeSyncCalculator.Evaluate(config, 12_000, Clip(2_400), true, roundTripMs: 60, clipPlayingForward: true, cacheAgeMs: 30);
        // The reading is 60 ms behind the target, more than the 40 ms tolerance. InSync here
        // relies on the reading being projected forward by the given round trip and cache age.
        Assert.Equal((ClipSyncState.InSync, 2_460d), (lagging.State, lagging.TargetPositionMs));

        // A 150 ms round trip is too uncertain to act on, so no seek is issued. A 60 ms round
        // trip, as above, is accepted.
        var stale = ResolumeSyncCalculator.Evaluate(config, 12_000, Clip(0), true, roundTripMs: 150, clipPlayingForward: true);
        Assert.Equal(ClipSyncState.UncertainLatency, stale.State);
        Assert.False(stale.ShouldSetPosition);

        // A clip that is not playing forward still gets corrected when its reading is far from the
        // 2_460 ms target.
        var far = ResolumeSyncCalculator.Evaluate(config, 12_000, Clip(0), true, roundTripMs: 10, clipPlayingForward: false);
        Assert.Equal(ClipSyncState.Correcting, far.State);
        Assert.True(far.ShouldSetPosition);

        // The 2_460 ms target lies past the end of a 2_000 ms clip.
        Assert.Equal(ClipSyncState.BeyondClipLength, ResolumeSyncCalculator.Evaluate(config, 12_000, Clip(0, duration: 2_000)).State);
        // 20_000 is the window end (10_000 + 10_000), so the end of the window is exclusive.
        Assert.Equal(ClipSyncState.NoMapping, ResolumeSyncCalculator.Evaluate(config, 20_000, Clip(0)).State);
    }
}
