using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Io;

namespace TelreLia.Tests.Io;

public sealed class IoClusterDesiredStateTests
{
    private static EndpointConfig Config(string id, string? node, string provider = "artnet-out", bool autoStart = true) =>
        new(id, provider, id.ToUpperInvariant(), autoStart, new Dictionary<string, string> { ["universe"] = "1" }, node);

    private static ClusterMemberView Member(string id) => new() { NodeId = id, NodeName = id, Role = ClusterRole.Member };

    [Fact]
    public async Task Master_publishes_one_slice_per_node_with_the_shared_server_and_bumps_versions()
    {
        var cluster = new FakeClusterNode { Members = [Member("n2"), Member("n3")] };
        var store = new InMemoryEndpointConfigStore();
        foreach (var config in new[] { Config("house", null), Config("stage", "n2"), Config("rtc", null, "webrtc-server") })
            await store.SaveAsync(config);
        var publisher = new ClusterDesiredStatePublisher(store, cluster, NullLogger<ClusterDesiredStatePublisher>.Instance);

        await publisher.PublishEndpointConfigsAsync();
        Assert.Empty(cluster.Slices);

        cluster.BecomeRole(ClusterRole.Master);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (cluster.GetDesiredStateForNode("n3") is null && DateTime.UtcNow < deadline)
            await Task.Delay(10);

        string[] Ids(string node) => cluster.GetDesiredStateForNode(node)!.Endpoints.Select(e => e.Id).Order().ToArray();
        Assert.Equal(["house", "rtc"], Ids("n1"));
        Assert.Equal(["rtc", "stage"], Ids("n2"));
        Assert.Equal(["rtc"], Ids("n3"));
        Assert.All(new[] { "n1", "n2", "n3" }, node =>
            Assert.Equal("n1", cluster.GetDesiredStateForNode(node)!.Endpoints.Single(e => e.Id == "rtc").AssignedNodeId));
        Assert.Equal("n1", cluster.GetDesiredStateForNode("n1")!.Endpoints.Single(e => e.Id == "house").AssignedNodeId);

        await publisher.PublishEndpointConfigsAsync();
        Assert.Equal(2, cluster.GetDesiredStateForNode("n2")!.Version);
    }

    [Fact]
    public async Task Applying_a_slice_removes_dropped_endpoints_saves_all_and_opens_or_closes_per_node()
    {
        var store = new InMemoryEndpointConfigStore();
        await store.SaveAsync(Config("gone", "n1"));
        var lifecycle = new RecordingLifecycle("n1");
        lifecycle.Managed.UnionWith(["gone", "idle", "moved"]);
        lifecycle.FailingOpens.Add("broken");
        var applier = new ClusterDesiredStateEndpointApplier(store, lifecycle, NullLogger<ClusterDesiredStateEndpointApplier>.Instance);
        DesiredStateEndpointSlice Slice(string id, string node, bool autoStart = true) =>
            new(id, "artnet-out", id, autoStart, node, new Dictionary<string, string> { ["Universe"] = "2" });
        var previous = new DesiredStateSlice("n1", 1, [Slice("gone", "n1"), Slice("idle", "n1")]);
        var next = new DesiredStateSlice("n1", 2,
            [Slice("broken", "n1"), Slice("fresh", ""), Slice("idle", "n1", autoStart: false), Slice("moved", "n2")]);

        await applier.ApplySliceAsync(next, previous);

        Assert.Equal(["remove gone", "open broken", "open fresh", "close idle", "close moved"], lifecycle.Calls);
        Assert.Equal(["broken", "fresh", "idle", "moved"], store.Configs.Keys.Order());
        Assert.Equal("n1", store.Configs["fresh"].AssignedNodeId);
        Assert.Equal(["fresh"], lifecycle.Managed);
    }
}
