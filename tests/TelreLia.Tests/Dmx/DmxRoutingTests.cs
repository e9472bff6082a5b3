/*
 * Tests that DMX values set at one point arrive at another, over real loopback Art-Net sockets or
 * the patch engine's OutputReady event. Each test builds its own hub, endpoint registry and
 * router; endpoints it opens go into _opened so DisposeAsync can close them. ListenAsync opens an
 * Art-Net input before the router starts and returns a task that waits up to five seconds for a
 * matching frame. The test awaits that task only after changing a channel. The last test reopens a
 * VirtualDmxStateStore on the same directory to check what survives a restart.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Dmx;
using TelreLia.Core.Dmx.Flow;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Io.Dmx;

namespace TelreLia.Tests.Dmx;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, so the loopback Art-Net
/// sockets opened here are not in use by two of these tests at once.
/// </summary>
[Collection("Dmx Art-Net port")]
public sealed class DmxRoutingTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp directory for
    /// scenes and system data.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "telrelia-dmx-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every endpoint a test opens, including those created inside VirtualUniverseManager, is
    /// collected here so DisposeAsync can close it.
    /// </summary>
    private readonly List<IShowEndpoint> _opened = new();
    /// <summary>
    /// Created lazily by NewHub and disposed once in DisposeAsync, so hubs built in the same test
    /// share one repository.
    /// </summary>
    private LiteDbRepository<DmxScene>? _scenes;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Endpoints close in the order they were opened; this runs before the repository is
        // disposed and the directory is deleted.
        foreach (var ep in _opened) await ep.CloseAsync();
        _scenes?.Dispose();
        // DirectoryNotFoundException derives from IOException, so a directory that was never
        // created is ignored here, as is a file still locked.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private DmxHub NewHub()
    {
        _scenes ??= new LiteDbRepository<DmxScene>(new ShowDataDirectory(Path.Combine(_dir, "show")));
        return new DmxHub(new DmxSceneStore(_scenes));
    }

    /// <summary>
    /// The endpoint is recorded only after OpenAsync returns, so an endpoint whose open throws is
    /// not closed again in DisposeAsync.
    /// </summary>
    private async Task<T> OpenAsync<T>(T endpoint) where T : IShowEndpoint
    {
        await endpoint.OpenAsync();
        _opened.Add(endpoint);
        return endpoint;
    }

    /// <summary>Listens for Art-Net on 127.0.0.1 and completes with the first frame the predicate accepts.</summary>
    private async Task<Task<byte[]>> ListenAsync(int universe, Func<byte[], bool> accept)
    {
        // RunContinuationsAsynchronously keeps the test's await from resuming inline on the
        // endpoint's receive callback.
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var input = new ArtNetInputEndpoint(universe, bindAddress: "127.0.0.1");
        // TrySetResult keeps only the first accepted frame, so later frames that also match are
        // ignored.
        input.DataReceived += (_, e) => { if (accept(e.Data)) frame.TrySetResult(e.Data); };
        await OpenAsync(input);
        // The task is returned unawaited so the caller can start the router first. WaitAsync
        // throws TimeoutException if nothing matches within five seconds.
        return frame.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task DmxIoRouter_SendsHubUniverseToMatchingArtNetOutput()
    {
        var hub = NewHub();
        var registry = new EndpointRegistry();
        var output = await OpenAsync(new ArtNetEndpoint(4, targetIp: "127.0.0.1"));
        registry.AddEndpoint(output);
        // The predicate skips frames sent before the channel change. Channel numbers are
        // one-based, so channel 1 is byte 0 of the frame.
        var received = await ListenAsync(4, f => f[0] == 255);
        using var router = new DmxIoRouter(hub, new DmxFlowEngine(), registry, NullLogger<DmxIoRouter>.Instance);
        await router.StartAsync(CancellationToken.None);

        // Universe 4, channel 1, value 255. The router must forward it to the Art-Net output for
        // universe 4.
        hub.SetChannel(4, 1, 255);

        Assert.Equal(255, (await received)[0]);
    }

    [Fact]
    public async Task DmxIoRouter_FeedsInputEndpointThroughPatchToOutput()
    {
        var hub = NewHub();
        var registry = new EndpointRegistry();
        var output = await OpenAsync(new ArtNetEndpoint(4, targetIp: "127.0.0.1"));
        var virtualInput = await OpenAsync(new VirtualDmxEndpoint(1));
        registry.AddEndpoint(output);
        registry.AddEndpoint(virtualInput);
        // The patch takes universe 1 of the virtual input and sends it to universe 4 of the
        // Art-Net output, so the value crosses from one endpoint to another through the hub.
        hub.PatchEngine.AddPatch(new Patch
        {
            Name = "console",
            OutputId = output.Id,
            OutputUniverse = 4,
            Inputs = { new PatchInput { SourceId = virtualInput.Id, SourceUniverse = 1 } },
        });
        var received = await ListenAsync(4, f => f[1] == 128);
        using var router = new DmxIoRouter(hub, new DmxFlowEngine(), registry, NullLogger<DmxIoRouter>.Instance);
        await router.StartAsync(CancellationToken.None);

        // Channel 2 of the virtual input lands in byte 1 of the patched output frame.
        virtualInput.SetChannel(2, 128);

        Assert.Equal(128, (await received)[1]);
    }

    [Fact]
    public async Task DmxFlowRouter_RunsFlowFromInputEndpointToOutputEndpoint()
    {
        var registry = new EndpointRegistry();
        var output = await OpenAsync(new ArtNetEndpoint(9, targetIp: "127.0.0.1"));
        var virtualInput = await OpenAsync(new VirtualDmxEndpoint(1));
        registry.AddEndpoint(output);
        registry.AddEndpoint(virtualInput);
        // The source node names the virtual input and its universe through Config. The sink node
        // names only the output endpoint.
        var source = new DmxFlowNode { Label = "in", Type = DmxFlowNodeType.UniverseInput, Config = { ["endpointId"] = virtualInput.Id, ["universe"] = 1 } };
        var sink = new DmxFlowNode { Label = "out", Type = DmxFlowNodeType.OutputSink, Config = { ["endpointId"] = output.Id } };
        // A single connection links the source's "out" port to the sink's "in" port.
        var graph = new DmxFlowGraph
        {
            Name = "pass-through",
            Nodes = { source, sink },
            Connections = { new DmxFlowConnection { SourceNodeId = source.Id, SourcePortId = "out", TargetNodeId = sink.Id, TargetPortId = "in" } },
        };
        using var engine = new DmxFlowEngine();
        // The graph must validate when activated, before the router starts reading from it.
        Assert.True(engine.ActivateGraph(graph).IsValid);
        var received = await ListenAsync(9, f => f[4] == 77);
        using var router = new DmxFlowRouter(engine, registry, new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), NullLogger<DmxFlowRouter>.Instance);
        await router.StartAsync(CancellationToken.None);

        // Channel 5 is byte 4 of the frame, so 77 must reach universe 9 through the flow, not
        // through a patch.
        virtualInput.SetChannel(5, 77);

        Assert.Equal(77, (await received)[4]);
    }

    [Fact]
    public async Task VirtualUniverseManager_ChannelsReachHubPatchEngine()
    {
        var hub = NewHub();
        var registry = new EndpointRegistry();
        // "probe" is not a registered endpoint, so the result is caught on OutputReady rather than
        // on the network. The source id is the one the test expects VirtualUniverseManager to
        // register for universe 3.
        hub.PatchEngine.AddPatch(new Patch
        {
            OutputId = "probe",
            OutputUniverse = 3,
            Inputs = { new PatchInput { SourceId = "virtual-dmx-3", SourceUniverse = 3 } },
        });
        var output = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Byte 9 is channel 10, the second value written below.
        hub.PatchEngine.OutputReady += (_, e) => { if (e.Data[9] == 200) output.TrySetResult(e.Data); };
        using var router = new DmxIoRouter(hub, new DmxFlowEngine(), registry, NullLogger<DmxIoRouter>.Instance);
        await router.StartAsync(CancellationToken.None);
        // The manager is created after the router has started and adds its virtual endpoint to the
        // same registry.
        var manager = new VirtualUniverseManager(registry);

        // The range starts at channel 9: 100 goes to channel 9 (byte 8) and 200 to channel 10
        // (byte 9).
        manager.SetChannelRange(3, 9, new byte[] { 100, 200 });

        var data = await output.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(100, data[8]);
        Assert.Equal(200, manager.GetChannel(3, 10));
        // Endpoints that the manager created are added so DisposeAsync closes them.
        _opened.AddRange(registry.GetAll());
    }

    [Fact]
    public async Task VirtualDmxStateStore_RestoresVirtualUniverseAfterRestart()
    {
        // An empty configuration, so the store uses only the system directory.
        var config = new ConfigurationBuilder().Build();
        var systemDir = new SystemDataDirectory(Path.Combine(_dir, "system"));
        var firstRegistry = new EndpointRegistry();
        // The first store is disposed before a second one opens on the same directory, which
        // stands in for a restart.
        using (var store = new VirtualDmxStateStore(config, systemDir))
        {
            var manager = new VirtualUniverseManager(firstRegistry, store);
            manager.SetChannel(2, 10, 42);
            manager.SetChannel(2, 11, 43);
            // Blackout comes after channels 10 and 11 were set, so after restart they must read 0,
            // while channel 12 is set after the blackout and must read 44.
            manager.Blackout(2);
            manager.SetChannel(2, 12, 44);
        }
        _opened.AddRange(firstRegistry.GetAll());

        using var restarted = new VirtualDmxStateStore(config, systemDir);
        var secondRegistry = new EndpointRegistry();
        var restartedManager = new VirtualUniverseManager(secondRegistry, restarted);
        // A write after restart must sit alongside the restored values, which is checked by
        // reading channel 1 back.
        restartedManager.SetChannel(2, 1, 1);
        _opened.AddRange(secondRegistry.GetAll());

        Assert.Equal(0, restartedManager.GetChannel(2, 10));
        Assert.Equal(44, restartedManager.GetChannel(2, 12));
        Assert.Equal(1, restartedManager.GetChannel(2, 1));
    }
}
