/*
 * Tests the DMX flow graph on its own. A graph of nodes joined by port-named wires is validated,
 * activated in a DmxFlowEngine and fed raw universe frames through ProcessInput. OutputReady
 * events and a recording OSC sender capture what comes out. The first test follows data from two
 * inputs through a merge and a trigger to an output sink and an OSC message. The second shows that
 * a graph the validator refuses never becomes the engine's active graph.
 */
using System.Collections.Concurrent;
using TelreLia.Core.Dmx.Flow;

namespace TelreLia.Tests.Core;

public class CoreDmxFlowTests
{
    /// <summary>
    /// Replaces the engine's OSC transport so that each send is queued for the test instead of
    /// going to the network.
    /// </summary>
    private sealed class RecordingOscSender : IDmxFlowOscSender
    {
        /// <summary>
        /// A BlockingCollection lets the test wait, with a timeout, for a send that may be made off
        /// the calling thread.
        /// </summary>
        public BlockingCollection<(string host, int port, string address, object?[] args)> Sent { get; } = new();

        public Task SendAsync(string host, int port, string address, object?[] args, CancellationToken ct = default)
        {
            Sent.Add((host, port, address, args));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Builds a node whose label repeats its id; a repeated config key would make ToDictionary
    /// throw.
    /// </summary>
    private static DmxFlowNode Node(string id, DmxFlowNodeType type, params (string key, object value)[] config) =>
        new() { Id = id, Label = id, Type = type, Config = config.ToDictionary(c => c.key, c => c.value) };

    /// <summary>
    /// Names both ends of a wire by node id and port id, which is what the validator checks against
    /// each node type's ports.
    /// </summary>
    private static DmxFlowConnection Wire(string from, string fromPort, string to, string toPort) =>
        new() { SourceNodeId = from, SourcePortId = fromPort, TargetNodeId = to, TargetPortId = toPort };

    [Fact]
    public void Inputs_merge_into_an_output_and_a_trigger_sends_osc()
    {
        var graph = new DmxFlowGraph
        {
            Name = "show",
            Nodes =
            {
                Node("inA", DmxFlowNodeType.UniverseInput, ("endpointId", "artnet-a"), ("universe", 1)),
                Node("inB", DmxFlowNodeType.UniverseInput, ("endpointId", "sacn-b")),
                Node("merge", DmxFlowNodeType.UniverseMerge),
                Node("trigger", DmxFlowNodeType.DmxTrigger, ("channel", 3), ("threshold", 128)),
                Node("osc", DmxFlowNodeType.SendOsc, ("host", "127.0.0.1"), ("port", 9000), ("oscAddress", "/go"), ("includeChannels", "1")),
                Node("out", DmxFlowNodeType.OutputSink, ("endpointId", "node-out")),
            },
            Connections =
            {
                Wire("inA", "out", "merge", "a"),
                Wire("inB", "out", "merge", "b"),
                Wire("merge", "out", "trigger", "in"),
                Wire("trigger", "passthrough", "out", "in"),
                Wire("trigger", "trigger", "osc", "trigger"),
                Wire("merge", "out", "osc", "in"),
            },
        };
        Assert.True(DmxFlowValidator.Validate(graph).IsValid);

        using var engine = new DmxFlowEngine();
        var osc = new RecordingOscSender();
        engine.OscSender = osc;
        var outputs = new List<DmxFlowOutputReadyEventArgs>();
        engine.OutputReady += (_, e) => outputs.Add(e);
        Assert.True(engine.ActivateGraph(graph).IsValid);

        var a = new byte[512];
        a[0] = 100;
        var b = new byte[512];
        b[0] = 30;
        b[1] = 90;
        b[2] = 200;
        engine.ProcessInput("artnet-a", 1, a);
        // Universe 2 differs from the universe 1 configured on inA, and the expected merge result
        // shows that this zero frame does not replace inA's data.
        engine.ProcessInput("artnet-a", 2, new byte[512]);
        engine.ProcessInput("sacn-b", 7, b);

        var last = outputs[^1];
        Assert.Equal("node-out", last.EndpointId);
        // The merge takes the per-channel maximum: channel 1 takes 100 from A over 30 from B, and
        // channels 2 and 3 come only from B.
        Assert.Equal(new byte[] { 100, 90, 200 }, last.Data[..3]);
        // TryTake waits up to five seconds, so the check holds even if the OSC send completes
        // after ProcessInput returns.
        Assert.True(osc.Sent.TryTake(out var sent, TimeSpan.FromSeconds(5)));
        Assert.Equal(("127.0.0.1", 9000, "/go"), (sent.host, sent.port, sent.address));
        // The arguments are the trigger channel's value first, 200 on channel 3, which passes the
        // threshold of 128, then the merged value of each channel listed in includeChannels, here
        // 100 on channel 1.
        Assert.Equal(new object?[] { 200, 100 }, sent.args);
    }

    [Fact]
    public void Validator_refuses_a_wire_to_a_missing_port_and_activation_keeps_the_engine_idle()
    {
        var graph = new DmxFlowGraph
        {
            Name = "broken",
            Nodes = { Node("in", DmxFlowNodeType.UniverseInput, ("endpointId", "a")), Node("out", DmxFlowNodeType.OutputSink, ("endpointId", "b")) },
            Connections = { Wire("in", "out", "out", "nope") },
        };
        var result = DmxFlowValidator.Validate(graph);
        Assert.False(result.IsValid);

        using var engine = new DmxFlowEngine();
        Assert.False(engine.ActivateGraph(graph).IsValid);
        // A refused activation leaves the engine with no active graph at all.
        Assert.False(engine.HasActiveGraph);
    }
}
