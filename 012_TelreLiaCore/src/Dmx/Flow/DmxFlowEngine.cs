/*
 * Runs a node graph that routes 512-byte DMX universes. One graph at a time is activated, which
 * sorts its nodes into dependency order and indexes their incoming connections; both caches are
 * then replayed on every input frame (ProcessInput) and on every periodic Tick. Each node reads
 * the buffers its upstream ports wrote into a shared store keyed "nodeId:portId" and writes its
 * own output buffers there, so evaluation order decides what a downstream node sees within one
 * pass. Output sinks raise OutputReady with a fresh copy, while other nodes call optional
 * collaborators for OSC, audio volume, cartwall tiles and browser sensors. Graphs live in an
 * in-memory map, are persisted through an optional repository and are announced through change
 * events.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using TelreLia.Core.BrowserSensors;
using TelreLia.Core.Storage;
using Microsoft.Extensions.Logging;

namespace TelreLia.Core.Dmx.Flow;

/// <summary>
/// Two locks split the work: _graphLock guards the active graph and its derived caches, and
/// _executeLock serializes input writes and graph evaluation so ProcessInput and Tick from
/// different threads do not interleave a pass.
/// </summary>
public class DmxFlowEngine : IDisposable
{
    private readonly ILogger<DmxFlowEngine>? _logger;
    /// <summary>
    /// Caps the nodes visited in one ExecuteGraph pass. The count includes UniverseInput nodes, so
    /// in an order longer than 1000 nodes the rest are skipped for that pass and a warning is
    /// logged.
    /// </summary>
    private const int MaxOperationsPerFrame = 1000;

    /// <summary>
    /// Optional; when null, graphs stay in memory only and both SaveGraphs and RemoveGraph skip
    /// persistence.
    /// </summary>
    public IRepository<DmxFlowGraph>? Repository { get; set; }
    /// <summary>
    /// When null, SendOsc nodes do nothing even when triggered.
    /// </summary>
    public IDmxFlowOscSender? OscSender { get; set; }
    /// <summary>
    /// When null, MapToAudioVolume nodes still update their passthrough and state but set no
    /// volume.
    /// </summary>
    public IDmxFlowAudioVolumeController? AudioVolumeController { get; set; }
    /// <summary>
    /// When null, cartwall actions are dropped after the tile trigger state has already been
    /// updated.
    /// </summary>
    public IDmxFlowCartwallController? CartwallController { get; set; }
    /// <summary>
    /// Queried on every pass by GamepadData and AccelerometerData nodes; when null those nodes
    /// output all zeros.
    /// </summary>
    public IBrowserSensorReader? BrowserSensors { get; set; }

    /// <summary>
    /// Raised synchronously while _executeLock is held, once per enabled sink per pass, each time
    /// with its own 512-byte array; a slow handler delays the whole evaluation.
    /// </summary>
    public event EventHandler<DmxFlowOutputReadyEventArgs>? OutputReady;
    /// <summary>
    /// Raised after add, update and remove, each time after the repository save or delete has been
    /// started.
    /// </summary>
    public event EventHandler<DmxFlowGraphChangedEventArgs>? GraphChanged;
    /// <summary>
    /// Raised outside _graphLock, after the save has been started.
    /// </summary>
    public event EventHandler<DmxFlowActivationChangedEventArgs>? ActivationChanged;

    /// <summary>
    /// Keyed "nodeId:portId". Arrays are created once by GetOrCreateBuffer and rewritten in place,
    /// and downstream nodes receive references to these same arrays, not copies.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _portBuffers = new();
    /// <summary>
    /// Last arrival time per input, stored under both an "endpoint:universe" key and a plain
    /// "endpoint" key, so fallback nodes can watch either one universe or any traffic from an
    /// endpoint.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastDataTimes = new();
    /// <summary>
    /// Per-node edge-detection state keyed by node id; it survives between passes and is cleared by
    /// ActivateGraph.
    /// </summary>
    private readonly ConcurrentDictionary<string, TriggerState> _triggerStates = new();
    /// <summary>
    /// Per-node held volume and send times, used both by the node itself and by the Tick failsafe.
    /// </summary>
    private readonly ConcurrentDictionary<string, MapToAudioVolumeState> _mapToAudioVolumeStates = new();
    /// <summary>
    /// Per-node threshold side and last apply time for cartwall triggers.
    /// </summary>
    private readonly ConcurrentDictionary<string, CartwallTileTriggerState> _cartwallTileTriggerStates = new();
    private readonly object _graphLock = new();
    private readonly object _executeLock = new();
    /// <summary>
    /// All known graphs by id, whether active or not; the active graph is normally one of these
    /// values.
    /// </summary>
    private readonly ConcurrentDictionary<string, DmxFlowGraph> _graphs = new();
    /// <summary>
    /// These three fields are replaced together under _graphLock, so a reader that snapshots them
    /// under the lock never pairs an order with a different graph's incoming map.
    /// </summary>
    private DmxFlowGraph? _activeGraph;
    private List<DmxFlowNode>? _executionOrder;
    private Dictionary<string, List<DmxFlowConnection>>? _incomingByNode;
    private bool _disposed;

    public DmxFlowGraph? ActiveGraph => _activeGraph;
    public bool HasActiveGraph => _activeGraph is not null;

    /// <summary>
    /// True when the active graph has an OutputSink whose endpointId config equals the id exactly
    /// or the optional name ignoring case. The sink's enabled flag is not consulted, so a disabled
    /// sink still counts.
    /// </summary>
    public bool ControlsOutputEndpoint(string endpointId, string? endpointName = null)
    {
        lock (_graphLock)
        {
            return _activeGraph?.Nodes.Any(node => node.Type == DmxFlowNodeType.OutputSink &&
                                                   MatchesOutputEndpoint(GetConfigString(node, "endpointId"), endpointId, endpointName)) == true;
        }
    }

    public DmxFlowEngine(ILogger<DmxFlowEngine>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validation runs before any state changes. An invalid graph leaves the current active graph
    /// running, and its validation result is returned unchanged.
    /// </summary>
    public DmxFlowValidationResult ActivateGraph(DmxFlowGraph graph)
    {
        var validation = DmxFlowValidator.Validate(graph);
        if (!validation.IsValid)
            return validation;

        lock (_graphLock)
        {
            // Deactivate all other graphs
            foreach (var g in _graphs.Values)
                g.IsActive = g.Id == graph.Id;

            // Set directly as well, because the passed instance need not be the one stored in
            // _graphs and the loop above only touches stored instances.
            graph.IsActive = true;
            graph.ModifiedAt = DateTime.UtcNow;
            _activeGraph = graph;
            // Nodes caught in a cycle never reach zero in-degree, are left out of the order and
            // are therefore never evaluated.
            _executionOrder = TopologicalSort(graph);
            _incomingByNode = BuildIncomingMap(graph);
            // Runtime buffers and per-node state are reset, so values from the previous graph
            // cannot leak into nodes that reuse the same ids.
            _portBuffers.Clear();
            _lastDataTimes.Clear();
            _triggerStates.Clear();
            _mapToAudioVolumeStates.Clear();
            _cartwallTileTriggerStates.Clear();
        }

        _logger?.LogInformation("Flow graph '{Name}' activated with {NodeCount} nodes, {ConnCount} connections",
            graph.Name, graph.Nodes.Count, graph.Connections.Count);

        // Every stored graph is saved, not only this one, because the loop above may have cleared
        // IsActive on others.
        SaveGraphs();
        ActivationChanged?.Invoke(this, new DmxFlowActivationChangedEventArgs(graph.Id, graph.Name, true));
        return validation;
    }

    /// <summary>
    /// With no active graph it still clears the caches and saves, but raises no ActivationChanged
    /// event.
    /// </summary>
    public void DeactivateGraph()
    {
        string? deactivatedId = null;
        string? deactivatedName = null;
        lock (_graphLock)
        {
            if (_activeGraph is not null)
            {
                deactivatedId = _activeGraph.Id;
                deactivatedName = _activeGraph.Name;
                _activeGraph.IsActive = false;
                _logger?.LogInformation("Flow graph '{Name}' deactivated", _activeGraph.Name);
            }
            // A null order makes ProcessInput and Tick return at once until another graph is
            // activated.
            _activeGraph = null;
            _executionOrder = null;
            _incomingByNode = null;
            _portBuffers.Clear();
            _lastDataTimes.Clear();
            _mapToAudioVolumeStates.Clear();
            _cartwallTileTriggerStates.Clear();
        }

        SaveGraphs();
        if (deactivatedId is not null)
            ActivationChanged?.Invoke(this, new DmxFlowActivationChangedEventArgs(deactivatedId, deactivatedName, false));
    }

    /// <summary>
    /// Copies an incoming universe into every matching UniverseInput node's buffer, then evaluates
    /// the whole graph once. A frame that matches no input node still refreshes the arrival times
    /// used by fallback nodes, but it triggers no evaluation.
    /// </summary>
    public void ProcessInput(string endpointId, int universe, ReadOnlySpan<byte> data)
    {
        DmxFlowGraph? graph;
        List<DmxFlowNode>? order;
        Dictionary<string, List<DmxFlowConnection>>? incoming;

        // Only the references are read under the lock; the pass below keeps using this snapshot
        // even if another graph is activated meanwhile.
        lock (_graphLock)
        {
            graph = _activeGraph;
            order = _executionOrder;
            incoming = _incomingByNode;
        }

        if (graph is null || order is null || incoming is null)
            return;

        // Track input timestamp
        var now = DateTime.UtcNow;
        // Stamped whenever a graph is active, before the node match, so fallback nodes also see
        // traffic from endpoints that feed no input node.
        _lastDataTimes[$"{endpointId}:{universe}"] = now;
        _lastDataTimes[endpointId] = now;

        // Feed data into DataInput nodes matching this endpoint
        bool hasInput = false;
        foreach (var node in order)
        {
            if (node.Type != DmxFlowNodeType.UniverseInput) continue;

            var nodeEndpointId = GetConfigString(node, "endpointId");
            if (nodeEndpointId != endpointId) continue;

            var nodeUniverse = GetConfigInt(node, "universe", 0);
            // A configured universe of 0 accepts every universe from this endpoint. For example,
            // universe 0 takes frames for universes 1 and 3, while universe 3 takes only 3.
            if (nodeUniverse != 0 && nodeUniverse != universe) continue;

            var buffer = GetOrCreateBuffer(node.Id + ":out");
            lock (_executeLock)
                data.Slice(0, Math.Min(data.Length, 512)).CopyTo(buffer);
            hasInput = true;
        }

        if (!hasInput) return;

        lock (_executeLock)
            ExecuteGraph(order, incoming);
    }

    /// <summary>
    /// Evaluates the active graph without new input, so time-based behaviour advances: fallback
    /// fades, repeat triggers, desired-state cartwall tiles and browser sensors. It then re-sends
    /// held audio volumes; on these passes input nodes keep their last received frame.
    /// </summary>
    public void Tick()
    {
        List<DmxFlowNode>? order;
        Dictionary<string, List<DmxFlowConnection>>? incoming;

        lock (_graphLock)
        {
            order = _executionOrder;
            incoming = _incomingByNode;
        }

        if (order is null || incoming is null)
            return;

        lock (_executeLock)
        {
            ExecuteGraph(order, incoming);
            ApplyMapToAudioVolumeFailsafes(order);
        }
    }

    /// <summary>
    /// Returns copies, so callers can read the buffers while evaluation keeps rewriting the live
    /// arrays.
    /// </summary>
    public Dictionary<string, byte[]> GetPortBufferSnapshot()
    {
        return _portBuffers.ToDictionary(kv => kv.Key, kv => (byte[])kv.Value.Clone());
    }

    /// <summary>
    /// Computes each fallback node's state from arrival times at the moment of the call,
    /// independently of the last evaluation pass.
    /// </summary>
    public IReadOnlyList<DmxFlowFailoverStatus> GetDataLossFallbackStatusSnapshot()
    {
        DmxFlowNode[] nodes;
        lock (_graphLock)
        {
            nodes = _activeGraph?.Nodes.Where(node => node.Type == DmxFlowNodeType.UniverseDataLossFallback).ToArray()
                    ?? Array.Empty<DmxFlowNode>();
        }

        var now = DateTime.UtcNow;
        return nodes
            .Select(node => new DmxFlowFailoverStatus(
                node.Id,
                GetDataLossFallbackSource(node, now)))
            .ToArray();
    }

    /// <summary>
    /// Walks the nodes in topological order, so each node reads upstream buffers already written in
    /// this pass.
    /// </summary>
    private void ExecuteGraph(List<DmxFlowNode> order, Dictionary<string, List<DmxFlowConnection>> incoming)
    {
        var opsThisFrame = 0;

        foreach (var node in order)
        {
            if (++opsThisFrame > MaxOperationsPerFrame)
            {
                _logger?.LogWarning("Flow execution exceeded {Max} operations per frame, aborting", MaxOperationsPerFrame);
                return;
            }

            // Their buffers were filled by ProcessInput, and ProcessNode has no case for them.
            if (node.Type is DmxFlowNodeType.UniverseInput)
                continue;

            // Gather input buffers for this node
            var inputs = new Dictionary<string, byte[]>();
            // When several connections feed the same target port, each overwrites the previous
            // one, so the last connection in the list whose source has a buffer wins. A source
            // port that has never been written is simply absent from inputs.
            if (incoming.TryGetValue(node.Id, out var conns))
            {
                foreach (var conn in conns)
                {
                    var sourceKey = conn.SourceNodeId + ":" + conn.SourcePortId;
                    if (_portBuffers.TryGetValue(sourceKey, out var srcBuf))
                    {
                        // The upstream node's live array is passed, so writing into an input
                        // buffer would change that node's output for every other reader.
                        inputs[conn.TargetPortId] = srcBuf;
                    }
                }
            }

            ProcessNode(node, inputs);
        }
    }

    /// <summary>
    /// Node types without a case here are ignored and write no buffers.
    /// </summary>
    private void ProcessNode(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        switch (node.Type)
        {
            case DmxFlowNodeType.OutputSink:
                ProcessOutputSink(node, inputs);
                break;
            case DmxFlowNodeType.UniverseMerge:
                ProcessUniverseMerge(node, inputs);
                break;
            case DmxFlowNodeType.UniversePartialMerge:
                ProcessPartialMerge(node, inputs);
                break;
            case DmxFlowNodeType.UniverseVariableBlendMerge:
                ProcessVariableBlendMerge(node, inputs);
                break;
            case DmxFlowNodeType.UniverseDataLossFallback:
                ProcessDataLossFallback(node, inputs);
                break;
            case DmxFlowNodeType.Switch:
                ProcessSwitch(node, inputs);
                break;
            case DmxFlowNodeType.ManualUniverseSwitcher:
                ProcessManualUniverseSwitcher(node, inputs);
                break;
            case DmxFlowNodeType.Script:
                ProcessScript(node, inputs);
                break;
            case DmxFlowNodeType.DmxTrigger:
                ProcessDmxTrigger(node, inputs);
                break;
            case DmxFlowNodeType.SendOsc:
                ProcessSendOsc(node, inputs);
                break;
            case DmxFlowNodeType.MapToAudioVolume:
                ProcessMapToAudioVolume(node, inputs);
                break;
            case DmxFlowNodeType.CartwallTileTrigger:
                ProcessCartwallTileTrigger(node, inputs);
                break;
            case DmxFlowNodeType.GamepadData:
                ProcessBrowserSensor(node, "gamepad");
                break;
            case DmxFlowNodeType.AccelerometerData:
                ProcessBrowserSensor(node, "accelerometer");
                break;
        }
    }

    private void ProcessBrowserSensor(DmxFlowNode node, string type)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        // Cleared on every pass, so a disconnected browser or a snapshot of the other sensor type
        // yields an all-zero universe instead of stale values.
        Array.Clear(output);
        var endpointId = GetConfigString(node, "endpointId");
        var snapshot = endpointId is null ? null : BrowserSensors?.GetSnapshot(endpointId);
        if (snapshot is null || !snapshot.BrowserConnected || !string.Equals(snapshot.Type, type, StringComparison.OrdinalIgnoreCase))
            return;

        // startChannel is 1-based and clamped to 1..512; values that would run past channel 512
        // are dropped.
        var offset = Math.Clamp(GetConfigInt(node, "startChannel", 1), 1, 512) - 1;
        if (type == "gamepad")
        {
            // Axes map from -1..1 and buttons from 0..1.
            var outputIndex = offset;
            // Axes are written first and buttons right after them. For example, startChannel 10
            // with 4 axes puts the first button on channel 14.
            foreach (var axis in snapshot.Axes)
            {
                if (outputIndex >= 512) return;
                output[outputIndex++] = ToDmx(axis, -1, 1);
            }
            foreach (var button in snapshot.Buttons)
            {
                if (outputIndex >= 512) return;
                output[outputIndex++] = ToDmx(button, 0, 1);
            }
        }
        else
        {
            // Six channels are written in this fixed order. A missing reading writes 0, which
            // differs from a real reading of 0, which maps to 128.
            foreach (double? value in new double?[]{snapshot.AccelerationX,snapshot.AccelerationY,snapshot.AccelerationZ,snapshot.Alpha,snapshot.Beta,snapshot.Gamma})
            {
                if (offset >= 512) return;
                output[offset++] = value.HasValue ? ToDmx(value.Value, -180, 180) : (byte)0;
            }
        }
    }

    /// <summary>
    /// Clamps the value to the range, scales it linearly to 0..255 and rounds with Math.Round's
    /// default round-half-to-even. For example, an axis at 0 in -1..1 gives 127.5, which rounds to
    /// 128, and 90 in -180..180 gives 191.25, which becomes 191.
    /// </summary>
    private static byte ToDmx(double value, double min, double max) =>
        (byte)Math.Clamp((int)Math.Round((Math.Clamp(value, min, max) - min) / (max - min) * 255), 0, 255);

    private void ProcessOutputSink(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        if (!inputs.TryGetValue("in", out var inputBuffer))
            return;

        // The received universe is kept under ":in" even when the sink is disabled or has no
        // endpoint, so it still appears in port buffer snapshots.
        var inputCopy = GetOrCreateBuffer(node.Id + ":in");
        Buffer.BlockCopy(inputBuffer, 0, inputCopy, 0, 512);

        var enabled = GetConfigBool(node, "enabled", true);
        if (!enabled)
            return;

        var endpointId = GetConfigString(node, "endpointId") ?? "";
        if (string.IsNullOrEmpty(endpointId))
            return;

        // Notify the server to send this buffer via the target endpoint
        var sendData = new byte[512];
        // Handlers get a fresh array, so later passes that rewrite the upstream buffer cannot
        // change data already handed out.
        Buffer.BlockCopy(inputBuffer, 0, sendData, 0, 512);
        OutputReady?.Invoke(this, new DmxFlowOutputReadyEventArgs(endpointId, sendData));
    }

    /// <summary>
    /// A missing input counts as all zeros. In HTP mode each channel takes the larger value;
    /// otherwise A is copied and every non-zero channel of B overrides it. A B value of 0 therefore
    /// never forces a channel dark: A=200 with B=0 gives 200, while A=200 with B=50 gives 50.
    /// </summary>
    private void ProcessUniverseMerge(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        Array.Clear(output);

        inputs.TryGetValue("a", out var bufA);
        inputs.TryGetValue("b", out var bufB);

        var mergeMode = GetConfigEnum<DmxFlowMergeMode>(node, "mergeMode", DmxFlowMergeMode.HTP);
        if (mergeMode == DmxFlowMergeMode.HTP)
        {
            for (var i = 0; i < 512; i++)
            {
                var a = bufA is not null ? bufA[i] : (byte)0;
                var b = bufB is not null ? bufB[i] : (byte)0;
                output[i] = Math.Max(a, b);
            }
        }
        else // LTP — B takes precedence
        {
            if (bufA is not null)
                Buffer.BlockCopy(bufA, 0, output, 0, 512);
            if (bufB is not null)
            {
                for (var i = 0; i < 512; i++)
                {
                    if (bufB[i] > 0)
                        output[i] = bufB[i];
                }
            }
        }
    }

    /// <summary>
    /// Copies A whole, then merges a window of B into it: channels from srcStartChannel of B land
    /// from dstStartChannel onward, taking the maximum in HTP mode and replacing otherwise.
    /// </summary>
    private void ProcessPartialMerge(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        inputs.TryGetValue("a", out var bufA);
        inputs.TryGetValue("b", out var bufB);

        if (bufA is not null)
            Buffer.BlockCopy(bufA, 0, output, 0, 512);
        else
            Array.Clear(output);

        if (bufB is null) return;

        var srcStart = GetConfigInt(node, "srcStartChannel", 1) - 1;
        var channelCount = GetConfigInt(node, "channelCount", 512);
        var dstStart = GetConfigInt(node, "dstStartChannel", 1) - 1;
        var mergeMode = GetConfigEnum<DmxFlowMergeMode>(node, "mergeMode", DmxFlowMergeMode.HTP);

        // Both starts are clamped into the universe and the count is trimmed so neither window
        // runs past channel 512. For example, srcStartChannel 501 with channelCount 100 copies
        // only 12 channels; a zero or negative count copies nothing.
        srcStart = Math.Clamp(srcStart, 0, 511);
        dstStart = Math.Clamp(dstStart, 0, 511);
        channelCount = Math.Min(channelCount, 512 - srcStart);
        channelCount = Math.Min(channelCount, 512 - dstStart);

        for (var i = 0; i < channelCount; i++)
        {
            var srcVal = bufB[srcStart + i];
            var dstIdx = dstStart + i;

            if (mergeMode == DmxFlowMergeMode.HTP)
                output[dstIdx] = Math.Max(output[dstIdx], srcVal);
            else
                output[dstIdx] = srcVal;
        }
    }

    private void ProcessVariableBlendMerge(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        inputs.TryGetValue("a", out var bufA);
        inputs.TryGetValue("b", out var bufB);
        inputs.TryGetValue("control", out var bufControl);

        // controlChannel is 1-indexed, default 512
        var controlChannel = GetConfigInt(node, "controlChannel", 512) - 1;
        controlChannel = Math.Clamp(controlChannel, 0, 511);

        // With no control input the blend stays at 0, so the output equals A.
        byte controlValue = 0;
        if (bufControl is not null)
            controlValue = bufControl[controlChannel];

        // Linear blend: lerp(a, b, control/255)
        float blend = controlValue / 255.0f;
        float invBlend = 1.0f - blend;

        for (var i = 0; i < 512; i++)
        {
            var a = bufA is not null ? bufA[i] : (byte)0;
            var b = bufB is not null ? bufB[i] : (byte)0;
            // Adding 0.5 before truncation rounds to the nearest value. For example, A=100, B=200
            // and control 64 give blend 0.251 and 74.90 + 50.20 + 0.5 = 125.6, which is stored as
            // 125.
            output[i] = (byte)Math.Clamp(
                (int)(a * invBlend + b * blend + 0.5f), 0, 255);
        }
    }

    /// <summary>
    /// Chooses between primary and fallback by how long ago primary data last arrived, crossfading
    /// linearly during the transition window.
    /// </summary>
    private void ProcessDataLossFallback(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        inputs.TryGetValue("primary", out var bufPrimary);
        inputs.TryGetValue("fallback", out var bufFallback);

        var fadeTimeMs = GetConfigInt(node, "fadeTimeMs", 2000);
        var source = GetDataLossFallbackSource(node, DateTime.UtcNow);

        if (source == DmxFlowFailoverSource.Primary)
        {
            // Primary is active
            if (bufPrimary is not null)
                Buffer.BlockCopy(bufPrimary, 0, output, 0, 512);
            else
                Array.Clear(output);
        }
        else if (source == DmxFlowFailoverSource.Transitioning)
        {
            var primaryEndpoint = GetConfigString(node, "primaryEndpointId") ?? "";
            var primaryUniverse = GetConfigInt(node, "primaryUniverse", 0);
            var timeoutMs = GetConfigInt(node, "timeoutMs", 5000);

            // Uses the same key rule as GetDataLossFallbackSource, so the fade is based on the
            // arrival time that put the node into Transitioning.
            var primaryKey = primaryUniverse > 0 ? $"{primaryEndpoint}:{primaryUniverse}" : primaryEndpoint;
            _lastDataTimes.TryGetValue(primaryKey, out var lastPrimaryTime);
            var elapsed = (DateTime.UtcNow - lastPrimaryTime).TotalMilliseconds;
            // Progress runs from 0 at the timeout to 1 at timeout plus fade. For example, timeout
            // 5000, fade 2000 and 6000 ms since the last primary frame give 0.5, an even mix of
            // both inputs.
            var fadeProgress = (float)(elapsed - timeoutMs) / fadeTimeMs;
            fadeProgress = Math.Clamp(fadeProgress, 0f, 1f);

            var primaryWeight = 1f - fadeProgress;
            var fallbackWeight = fadeProgress;

            for (var i = 0; i < 512; i++)
            {
                var a = bufPrimary is not null ? bufPrimary[i] : (byte)0;
                var b = bufFallback is not null ? bufFallback[i] : (byte)0;
                output[i] = (byte)Math.Clamp(
                    (int)(a * primaryWeight + b * fallbackWeight + 0.5f), 0, 255);
            }
        }
        else // Fallback is fully active
        {
            if (bufFallback is not null)
                Buffer.BlockCopy(bufFallback, 0, output, 0, 512);
            else
                Array.Clear(output);
        }
    }

    /// <summary>
    /// Returns Primary while the last primary frame is at most timeoutMs old, Transitioning during
    /// the following fadeTimeMs, and Fallback after that. A primary never seen counts as infinitely
    /// old and goes straight to Fallback; with fadeTimeMs of 0 or less the switch is immediate.
    /// </summary>
    private DmxFlowFailoverSource GetDataLossFallbackSource(DmxFlowNode node, DateTime now)
    {
        var primaryEndpoint = GetConfigString(node, "primaryEndpointId") ?? "";
        var primaryUniverse = GetConfigInt(node, "primaryUniverse", 0);
        var timeoutMs = GetConfigInt(node, "timeoutMs", 5000);
        var fadeTimeMs = GetConfigInt(node, "fadeTimeMs", 2000);

        // primaryUniverse 0 watches the endpoint-wide timestamp, so any universe arriving from
        // that endpoint keeps the primary alive.
        var primaryKey = primaryUniverse > 0 ? $"{primaryEndpoint}:{primaryUniverse}" : primaryEndpoint;
        _lastDataTimes.TryGetValue(primaryKey, out var lastPrimaryTime);
        var elapsed = lastPrimaryTime == default ? double.MaxValue : (now - lastPrimaryTime).TotalMilliseconds;

        if (elapsed <= timeoutMs)
            return DmxFlowFailoverSource.Primary;
        if (fadeTimeMs > 0 && elapsed <= timeoutMs + fadeTimeMs)
            return DmxFlowFailoverSource.Transitioning;
        return DmxFlowFailoverSource.Fallback;
    }

    private void ProcessSwitch(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");

        // controlChannel is 1-indexed, default 1
        var controlChannel = GetConfigInt(node, "controlChannel", 1) - 1;
        controlChannel = Math.Clamp(controlChannel, 0, 511);

        var inputCount = GetConfigInt(node, "inputCount", 2);

        inputs.TryGetValue("control", out var bufControl);
        var controlValue = bufControl is not null ? bufControl[controlChannel] : (byte)0;

        // Map DMX value (0-255) to input index (0..inputCount-1)
        var selectedIndex = inputCount > 1
            ? (int)((controlValue / 256.0) * inputCount)
            : 0;
        // Splits 0..255 into inputCount equal bands. For example, 3 inputs with control 200 give
        // 200/256*3 = 2.34, selecting port in2; 255 never overflows because 255/256 is below 1. A
        // count of 1 always selects in0.
        selectedIndex = Math.Clamp(selectedIndex, 0, inputCount - 1);

        // Copy selected input or zero
        CopySelectedUniverseInput(output, inputs, selectedIndex);
    }

    /// <summary>
    /// The selection comes only from node config, not from an input port, so it changes only when
    /// the graph is updated. inputCount is at least 2 and selectedInput is clamped into range; for
    /// example, selectedInput 5 with 3 inputs picks in2.
    /// </summary>
    private void ProcessManualUniverseSwitcher(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        var inputCount = Math.Max(2, GetConfigInt(node, "inputCount", 2));
        // Default to the first input when no selection is stored.
        var selectedIndex = Math.Clamp(GetConfigInt(node, "selectedInput", 0), 0, inputCount - 1);
        CopySelectedUniverseInput(output, inputs, selectedIndex);
    }

    /// <summary>
    /// Ports are named in0, in1 and so on. An unconnected selected port gives an all-zero output
    /// rather than keeping the previous one.
    /// </summary>
    private static void CopySelectedUniverseInput(byte[] output, Dictionary<string, byte[]> inputs, int selectedIndex)
    {
        var selectedPortId = $"in{selectedIndex}";
        if (inputs.TryGetValue(selectedPortId, out var selectedBuffer))
            Buffer.BlockCopy(selectedBuffer, 0, output, 0, 512);
        else
            Array.Clear(output);
    }

    /// <summary>
    /// Copies "in" to "out" unchanged; with no input the output is all zeros.
    /// </summary>
    private void ProcessScript(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var output = GetOrCreateBuffer(node.Id + ":out");
        inputs.TryGetValue("in", out var bufIn);
        if (bufIn is not null)
            Buffer.BlockCopy(bufIn, 0, output, 0, 512);
        else
            Array.Clear(output);
    }

    /// <summary>
    /// Tests one channel against a threshold on every pass and writes the result to ":trigger",
    /// while ":passthrough" carries the input universe on for downstream nodes.
    /// </summary>
    private void ProcessDmxTrigger(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        // Trigger output buffer: byte 0 = 1 if active, 0 if not (trigger signal)
        // byte 1 = raw value on trigger channel (for value passthrough)
        var triggerOutput = GetOrCreateBuffer(node.Id + ":trigger");

        // Also copy the input universe for passthrough
        var passthrough = GetOrCreateBuffer(node.Id + ":passthrough");
        inputs.TryGetValue("in", out var bufIn);
        if (bufIn is not null)
            Buffer.BlockCopy(bufIn, 0, passthrough, 0, 512);
        else
            Array.Clear(passthrough);

        var channel = GetConfigInt(node, "channel", 1) - 1;
        channel = Math.Clamp(channel, 0, 511);
        // The threshold is not clamped: a value above 255 can never be met, and 0 or less is
        // always met.
        var threshold = GetConfigInt(node, "threshold", 128);
        var triggerMode = GetConfigString(node, "triggerMode") ?? "momentary";

        var currentValue = bufIn is not null ? bufIn[channel] : (byte)0;
        var thresholdMet = currentValue >= threshold;

        // This per-node state, kept across passes, is what makes the edge modes work; it is reset
        // only when a graph is activated.
        var state = _triggerStates.GetOrAdd(node.Id, _ => new TriggerState());
        var active = false;

        // Mode names are matched ignoring case. An unrecognised mode leaves active false, so the
        // trigger never fires.
        switch (triggerMode.ToLowerInvariant())
        {
            case "momentary":
                // Active only while value is >= threshold
                active = thresholdMet;
                break;

            case "toggle":
                // Toggle state on each rising edge crossing the threshold
                if (thresholdMet && !state.PreviouslyMet)
                {
                    state.Toggled = !state.Toggled;
                }
                // For example, channel values 0, 200, 200, 0, 200 give active false, true, true,
                // true, false.
                active = state.Toggled;
                break;

            case "risingedge":
                // Single pulse on rising edge (transition from below to at-or-above threshold)
                active = thresholdMet && !state.PreviouslyMet;
                break;

            case "oneshot":
                // Single pulse on entering threshold (fire once, reset when dropping below)
                if (thresholdMet && !state.HasFired)
                {
                    active = true;
                    state.HasFired = true;
                }
                if (!thresholdMet)
                    state.HasFired = false;
                break;

            case "repeat":
                // Continuous pulsing while above threshold at configured rate
                var intervalMs = GetConfigInt(node, "repeatIntervalMs", 500);
                if (thresholdMet)
                {
                    var now = DateTime.UtcNow;
                    // The first pass above the threshold fires at once. Later pulses need at least
                    // intervalMs since the last one and can only appear on a pass, so their
                    // spacing also depends on how often the graph runs; each pulse lasts one pass.
                    if (!state.PreviouslyMet || (now - state.LastFireTime).TotalMilliseconds >= intervalMs)
                    {
                        active = true;
                        state.LastFireTime = now;
                    }
                }
                break;
        }

        // Recorded after the mode logic, so the edge checks above always compare against the
        // previous pass.
        state.PreviouslyMet = thresholdMet;

        // Only bytes 0 and 1 carry data; the rest is cleared on every pass.
        Array.Clear(triggerOutput);
        triggerOutput[0] = active ? (byte)1 : (byte)0; // byte 0: 0 or 1 trigger
        triggerOutput[1] = currentValue;                // byte 1: raw value
    }

    /// <summary>
    /// Sends one OSC message on every pass whose trigger byte 0 is non-zero. A momentary trigger
    /// held high therefore sends on every frame, while the edge modes send once per crossing.
    /// </summary>
    private void ProcessSendOsc(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        inputs.TryGetValue("trigger", out var bufTrigger);
        if (bufTrigger is null || bufTrigger[0] == 0)
            return; // No trigger, skip

        if (OscSender is null)
            return;

        var host = GetConfigString(node, "host") ?? "127.0.0.1";
        var port = GetConfigInt(node, "port", 8000);
        var address = GetConfigString(node, "oscAddress") ?? "/trigger";
        // Any value other than the exact string "false" keeps the value argument, including a
        // missing key.
        var includeValue = GetConfigString(node, "includeValue") != "false";

        // Build OSC args from trigger + optional DMX channels
        var args = new List<object>();

        if (includeValue && bufTrigger is not null)
            args.Add((int)bufTrigger[1]);

        inputs.TryGetValue("in", out var bufInput);

        // Include specific DMX channels as additional OSC args
        var includeChannels = GetConfigString(node, "includeChannels"); // comma-separated 1-indexed channel numbers
        if (!string.IsNullOrEmpty(includeChannels) && bufInput is not null)
        {
            // Entries that do not parse or fall outside 1..512 are skipped silently. For example,
            // "1, 5,x,600" adds channels 1 and 5, in that order.
            var channels = includeChannels.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var ch in channels)
            {
                if (int.TryParse(ch.Trim(), out var chNum) && chNum >= 1 && chNum <= 512)
                    args.Add((int)bufInput[chNum - 1]);
            }
        }

        var oscSender = OscSender;
        // Sent on a background task, so network I/O does not hold up evaluation. The sender and
        // argument list are captured now, and a failure is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await oscSender.SendAsync(host, port, address, args.ToArray());
                _logger?.LogDebug("Flow SendOsc: {Address} to {Host}:{Port}", address, host, port);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Flow SendOsc failed: {Address} to {Host}:{Port}", address, host, port);
            }
        });
    }

    private void ProcessMapToAudioVolume(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var passthrough = GetOrCreateBuffer(node.Id + ":passthrough");
        inputs.TryGetValue("in", out var input);
        if (input is not null)
            Buffer.BlockCopy(input, 0, passthrough, 0, 512);
        else
            Array.Clear(passthrough);

        var state = _mapToAudioVolumeStates.GetOrAdd(node.Id, _ => new MapToAudioVolumeState());
        // Without an input the in-range flag drops, which also stops the one-second failsafe from
        // re-sending.
        if (input is null)
        {
            state.LastInputWasInRange = false;
            return;
        }

        var channel = Math.Clamp(GetConfigInt(node, "channel", 1), 1, 512) - 1;
        var firstDmxValue = Math.Clamp(GetConfigInt(node, "dmxMin", 0), 0, 255);
        var secondDmxValue = Math.Clamp(GetConfigInt(node, "dmxMax", 255), 0, 255);
        // The two limits are ordered only for the range test; the position below still runs from
        // dmxMin to dmxMax as configured, so reversed limits invert the mapping. For example,
        // dmxMin 200 and dmxMax 100 with value 150 give 0.5, and value 100 gives 1.
        var dmxMin = Math.Min(firstDmxValue, secondDmxValue);
        var dmxMax = Math.Max(firstDmxValue, secondDmxValue);
        var dmxValue = input[channel];
        // Values outside the range leave the volume where it was instead of clamping it to an end.
        if (dmxValue < dmxMin || dmxValue > dmxMax)
        {
            state.LastInputWasInRange = false;
            return;
        }

        var volumeMin = GetConfigFloat(node, "volumeMin", 0f);
        var volumeMax = GetConfigFloat(node, "volumeMax", 1f);
        // Equal limits accept only that single value and map it to position 0, which is volumeMin,
        // or volumeMax when inverted.
        var relativePosition = firstDmxValue == secondDmxValue
            ? 0f
            : (float)(dmxValue - firstDmxValue) / (secondDmxValue - firstDmxValue);
        if (GetConfigBool(node, "invert", false)) relativePosition = 1f - relativePosition;
        // For example, the default range 0..255 with volumes 0..1 and channel value 51 gives
        // position 0.2 and volume 0.2.
        var volume = volumeMin + (volumeMax - volumeMin) * relativePosition;

        state.LastInRangeVolume = volume;
        state.LastInputWasInRange = true;
        // Changes smaller than the epsilon are not sent, so a steady input does not call the
        // controller on every frame.
        if (state.LastAppliedVolume.HasValue && Math.Abs(state.LastAppliedVolume.Value - volume) < MapToAudioVolumeState.ChangeEpsilon)
            return;

        ApplyMapToAudioVolume(node, volume);
        state.LastAppliedVolume = volume;
        state.LastFailsafeApplyTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Called only from Tick. For each audio node whose last input was in range, it re-sends the
    /// held volume once at least one second has passed since the last send, so the controller keeps
    /// receiving the level even while the input does not change.
    /// </summary>
    private void ApplyMapToAudioVolumeFailsafes(List<DmxFlowNode> order)
    {
        var now = DateTime.UtcNow;
        foreach (var node in order)
        {
            if (node.Type != DmxFlowNodeType.MapToAudioVolume) continue;
            if (!_mapToAudioVolumeStates.TryGetValue(node.Id, out var state) ||
                !state.LastInputWasInRange ||
                !state.LastInRangeVolume.HasValue) continue;
            if ((now - state.LastFailsafeApplyTime).TotalSeconds < 1.0) continue;

            ApplyMapToAudioVolume(node, state.LastInRangeVolume.Value);
            state.LastAppliedVolume = state.LastInRangeVolume.Value;
            state.LastFailsafeApplyTime = now;
        }
    }

    /// <summary>
    /// target selects mixer, grouptag or, for any other value, master. A mixer or group target
    /// without its id or tag set sends nothing.
    /// </summary>
    private void ApplyMapToAudioVolume(DmxFlowNode node, float volume)
    {
        var controller = AudioVolumeController;
        if (controller is null) return;

        var target = (GetConfigString(node, "target") ?? "master").Trim().ToLowerInvariant();
        if (target == "mixer")
        {
            var endpointId = GetConfigString(node, "endpointId");
            if (!string.IsNullOrWhiteSpace(endpointId)) controller.SetMixerVolume(endpointId, volume);
        }
        else if (target == "grouptag")
        {
            var tag = GetConfigString(node, "groupTag");
            if (!string.IsNullOrWhiteSpace(tag)) controller.SetGroupTagVolume(tag, volume);
        }
        else
        {
            controller.SetMasterVolume(volume);
        }
    }

    private void ProcessCartwallTileTrigger(DmxFlowNode node, Dictionary<string, byte[]> inputs)
    {
        var passthrough = GetOrCreateBuffer(node.Id + ":passthrough");
        inputs.TryGetValue("in", out var input);
        if (input is not null) Buffer.BlockCopy(input, 0, passthrough, 0, 512); else Array.Clear(passthrough);
        if (input is null) return;

        // channel is 1-based and clamped to 1..512; threshold is clamped to 0..255, so a threshold
        // of 0 always counts as above.
        var channel = Math.Clamp(GetConfigInt(node, "channel", 1), 1, 512) - 1;
        var threshold = Math.Clamp(GetConfigInt(node, "threshold", 128), 0, 255);
        var isAbove = input[channel] >= threshold;
        var state = _cartwallTileTriggerStates.GetOrAdd(node.Id, _ => new CartwallTileTriggerState());

        // Desired-state mode re-applies the action periodically, rate-limited to at least 50 ms.
        var mode = (GetConfigString(node, "processMode") ?? "onChange").Trim().ToLowerInvariant();
        if (mode == "desiredstate")
        {
            var intervalMs = Math.Max(CartwallTileTriggerState.MinApplyIntervalMs, GetConfigInt(node, "applyIntervalMs", 500));
            var now = DateTime.UtcNow;
            // LastApplyTime starts at default, so the first pass in this mode applies immediately.
            if (state.LastApplyTime != default && (now - state.LastApplyTime).TotalMilliseconds < intervalMs) return;
            state.LastApplyTime = now;
            // Below the threshold the belowAction applies (default stop); at or above it, the
            // aboveAction applies (default play).
            var desiredAction = !isAbove ? GetConfigString(node, "belowAction") ?? "stop" : GetConfigString(node, "aboveAction") ?? "play";
            ApplyCartwallTileAction(node, desiredAction, state);
            return;
        }

        // On-change mode: the first frame only records the state; actions fire on threshold crossings.
        if (!state.LastWasAbove.HasValue) { state.LastWasAbove = isAbove; return; }
        // A level already above the threshold when the graph starts therefore does not act until
        // it drops and rises again. Repeated frames on the same side do nothing.
        if (isAbove == state.LastWasAbove.Value) return;
        state.LastWasAbove = isAbove;

        var action = !isAbove ? GetConfigString(node, "belowAction") ?? "stop" : GetConfigString(node, "aboveAction") ?? "play";
        ApplyCartwallTileAction(node, action, state);
    }

    /// <summary>
    /// Only play and stop are acted on; any other action name is ignored. The tile's actual playing
    /// state is checked first, so play does not restart a running tile and stop is not sent to a
    /// stopped one.
    /// </summary>
    private void ApplyCartwallTileAction(DmxFlowNode node, string action, CartwallTileTriggerState state)
    {
        var normalized = (action ?? "none").Trim().ToLowerInvariant();
        if (normalized != "play" && normalized != "stop")
        {
            return;
        }

        var controller = CartwallController;
        if (controller is null)
        {
            return;
        }

        var pageId = GetConfigString(node, "pageId");
        var tileId = GetConfigString(node, "tileId");
        if (string.IsNullOrWhiteSpace(pageId) || string.IsNullOrWhiteSpace(tileId))
        {
            return;
        }

        bool isPlaying;
        try
        {
            isPlaying = controller.IsTilePlaying(pageId, tileId);
        }
        catch
        {
            // If the controller cannot report the state, the last command this node sent is used
            // instead, and false before any command has been sent.
            isPlaying = state.LastCommandedPlaying ?? false;
        }

        if (normalized == "play")
        {
            if (!isPlaying)
            {
                float? initialVolumeOverride = null;
                var overrideInitialVolume = GetConfigBool(node, "overrideInitialVolume", false);
                if (overrideInitialVolume)
                {
                    // initialVolume is clamped to 0..1 and is passed only when
                    // overrideInitialVolume is true; otherwise null is passed.
                    var value = GetConfigFloat(node, "initialVolume", 0f);
                    var clamped = Math.Clamp(value, 0f, 1f);
                    initialVolumeOverride = clamped;
                }

                controller.PlayTile(pageId, tileId, initialVolumeOverride);
                state.LastCommandedPlaying = true;
            }
            return;
        }

        if (isPlaying)
        {
            controller.StopTile(pageId, tileId);
            state.LastCommandedPlaying = false;
        }
    }

    /// <summary>
    /// Buffers are allocated once per key and reused, so every holder of the array sees later
    /// writes. New buffers start as all zeros.
    /// </summary>
    private byte[] GetOrCreateBuffer(string key)
    {
        return _portBuffers.GetOrAdd(key, _ => new byte[512]);
    }

    /// <summary>
    /// Config values may be plain CLR values or JsonElements. A JSON string yields its text;
    /// anything else falls back to ToString, and a missing key gives null.
    /// </summary>
    private static string? GetConfigString(DmxFlowNode node, string key)
    {
        if (!node.Config.TryGetValue(key, out var val))
            return null;
        if (val is string s) return s;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.String)
                return je.GetString();
        }
        return val?.ToString();
    }

    /// <summary>
    /// Accepts int, long, double, JSON numbers and numeric strings. Fractional values are truncated
    /// toward zero, so 2.9 gives 2 and -1.5 gives -1. Anything unparseable returns the default
    /// instead of throwing.
    /// </summary>
    private static int GetConfigInt(DmxFlowNode node, string key, int defaultValue)
    {
        if (!node.Config.TryGetValue(key, out var val))
            return defaultValue;

        if (val is int i)
            return i;
        if (val is long l)
            return (int)l;
        if (val is double d)
            return (int)d;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number)
            {
                if (je.TryGetInt32(out var i32))
                    return i32;
                if (je.TryGetDouble(out var dbl))
                    return (int)dbl;
            }
            else if (je.ValueKind == JsonValueKind.String)
            {
                if (int.TryParse(je.GetString(), out var parsed))
                    return parsed;
            }
        }
        else if (val is string s)
        {
            if (int.TryParse(s, out var parsed))
                return parsed;
        }
        return defaultValue;
    }

    /// <summary>
    /// Strings are parsed with the invariant culture, so "0.5" reads the same under every system
    /// locale.
    /// </summary>
    private static float GetConfigFloat(DmxFlowNode node, string key, float defaultValue)
    {
        if (!node.Config.TryGetValue(key, out var val))
            return defaultValue;

        if (val is float f)
            return f;
        if (val is double d)
            return (float)d;
        if (val is decimal dec)
            return (float)dec;
        if (val is int i)
            return i;
        if (val is long l)
            return l;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number)
            {
                if (je.TryGetDouble(out var dbl))
                    return (float)dbl;
            }
            else if (je.ValueKind == JsonValueKind.String)
            {
                if (float.TryParse(je.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
        }
        else if (val is string s)
        {
            if (float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }

        return defaultValue;
    }

    /// <summary>
    /// Only bool values, JSON true and false, and strings that bool.TryParse accepts count. Numbers
    /// such as 1 fall back to the default.
    /// </summary>
    private static bool GetConfigBool(DmxFlowNode node, string key, bool defaultValue)
    {
        if (!node.Config.TryGetValue(key, out var val))
            return defaultValue;

        if (val is bool b)
            return b;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.True)
                return true;
            if (je.ValueKind == JsonValueKind.False)
                return false;
            if (je.ValueKind == JsonValueKind.String)
            {
                if (bool.TryParse(je.GetString(), out var parsed))
                    return parsed;
            }
        }
        else if (val is string s)
        {
            if (bool.TryParse(s, out var parsed))
                return parsed;
        }
        return defaultValue;
    }

    /// <summary>
    /// Ids compare exactly. The name is tried only when it is given and not blank, and it compares
    /// ignoring case.
    /// </summary>
    private static bool MatchesOutputEndpoint(string? configuredEndpointId, string endpointId, string? endpointName)
        => string.Equals(configuredEndpointId, endpointId, StringComparison.Ordinal) ||
           (!string.IsNullOrWhiteSpace(endpointName) && string.Equals(configuredEndpointId, endpointName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The name is tried first, and any text Enum.TryParse accepts succeeds here. The raw int and
    /// JSON number checks follow, and the default is returned when nothing matches.
    /// </summary>
    private static T GetConfigEnum<T>(DmxFlowNode node, string key, T defaultValue) where T : struct, Enum
    {
        var strVal = GetConfigString(node, key);
        if (strVal is not null && Enum.TryParse<T>(strVal, ignoreCase: true, out var parsed))
            return parsed;

        // Also handle numeric enum values
        if (node.Config.TryGetValue(key, out var val))
        {
            if (val is int i) return (T)Enum.ToObject(typeof(T), i);
            if (val is JsonElement je && je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var n))
                return (T)Enum.ToObject(typeof(T), n);
        }

        return defaultValue;
    }

    // Topological sort for evaluation order
    private static List<DmxFlowNode> TopologicalSort(DmxFlowGraph graph)
    {
        // Uses Kahn's algorithm: count incoming edges per node, start from nodes with none, and
        // release each target once all its sources are placed. Connections naming unknown nodes
        // are ignored. For example, edges A→C and B→C give A, B, C, while a cycle A→B→A drops both
        // nodes.
        var inDegree = new Dictionary<string, int>();
        var adjacency = new Dictionary<string, List<string>>();

        foreach (var node in graph.Nodes)
        {
            inDegree[node.Id] = 0;
            adjacency[node.Id] = [];
        }

        foreach (var conn in graph.Connections)
        {
            if (!adjacency.ContainsKey(conn.SourceNodeId) || !inDegree.ContainsKey(conn.TargetNodeId))
                continue;
            adjacency[conn.SourceNodeId].Add(conn.TargetNodeId);
            inDegree[conn.TargetNodeId]++;
        }

        var queue = new Queue<string>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var sorted = new List<DmxFlowNode>();
        var nodeMap = graph.Nodes.ToDictionary(n => n.Id);

        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (nodeMap.TryGetValue(id, out var node))
                sorted.Add(node);

            foreach (var neighbor in adjacency[id])
            {
                inDegree[neighbor]--;
                if (inDegree[neighbor] == 0)
                    queue.Enqueue(neighbor);
            }
        }

        return sorted;
    }

    // Build reverse adjacency map: targetNodeId -> list of incoming connections
    private static Dictionary<string, List<DmxFlowConnection>> BuildIncomingMap(DmxFlowGraph graph)
    {
        // Every node gets an entry, empty if nothing feeds it; connections to unknown targets are
        // dropped.
        var map = new Dictionary<string, List<DmxFlowConnection>>();
        foreach (var node in graph.Nodes)
            map[node.Id] = new List<DmxFlowConnection>();

        foreach (var conn in graph.Connections)
        {
            if (map.ContainsKey(conn.TargetNodeId))
                map[conn.TargetNodeId].Add(conn);
        }

        return map;
    }

    // --- Graph CRUD (persistent across sessions) ---

    public DmxFlowGraph AddGraph(DmxFlowGraph graph)
    {
        // A graph with the same id replaces the stored one. Every graph is then saved and Added is
        // raised.
        graph.ModifiedAt = DateTime.UtcNow;
        _graphs[graph.Id] = graph;
        SaveGraphs();
        GraphChanged?.Invoke(this, new DmxFlowGraphChangedEventArgs(graph.Id, graph.Name, DmxFlowChangeType.Added));
        return graph;
    }

    public DmxFlowGraph? GetGraph(string id) => _graphs.TryGetValue(id, out var graph) ? graph : null;

    public IEnumerable<DmxFlowGraph> GetGraphs()
    {
        // Sorted by name; the query runs over the live map each time it is enumerated.
        return _graphs.Values.OrderBy(g => g.Name);
    }

    public DmxFlowGraph? UpdateGraph(string id, DmxFlowGraph updated)
    {
        if (!_graphs.ContainsKey(id))
            return null;

        // The id is forced to the key, so the stored graph and its key cannot diverge.
        updated.Id = id;
        updated.ModifiedAt = DateTime.UtcNow;
        // Validation is enforced here only for the active graph; an inactive graph is stored even
        // if invalid and is checked when it is activated. A rejected update returns null, the same
        // as an unknown id.
        if (_activeGraph?.Id == id && !DmxFlowValidator.Validate(updated).IsValid)
            return null;
        _graphs[id] = updated;

        // If the updated graph is active, re-activate to rebuild caches
        if (_activeGraph?.Id == id)
            ActivateGraph(updated);

        SaveGraphs();
        GraphChanged?.Invoke(this, new DmxFlowGraphChangedEventArgs(id, updated.Name, DmxFlowChangeType.Updated));
        return updated;
    }

    public bool RemoveGraph(string id)
    {
        // The name is read before removal so the event can carry it; the active graph is
        // deactivated first, so its outputs stop before it disappears.
        var name = _graphs.TryGetValue(id, out var g) ? g.Name : null;
        if (_activeGraph?.Id == id)
            DeactivateGraph();
        var removed = _graphs.TryRemove(id, out _);
        if (removed)
        {
            // The repository delete is started without waiting for it.
            Repository?.DeleteAsync(id);
            GraphChanged?.Invoke(this, new DmxFlowGraphChangedEventArgs(id, name ?? id, DmxFlowChangeType.Removed));
        }
        return removed;
    }

    /// <summary>
    /// Merges into the existing map, replacing graphs by id, then activates one graph flagged
    /// active; ActivateGraph clears the flag on every other stored graph. If several are flagged,
    /// which one is activated depends on the map's enumeration order.
    /// </summary>
    public void LoadGraphs(IEnumerable<DmxFlowGraph>? graphs)
    {
        if (graphs is null) return;
        foreach (var graph in graphs)
            _graphs[graph.Id] = graph;

        // Auto-activate any graph that was previously active
        var active = _graphs.Values.FirstOrDefault(g => g.IsActive);
        if (active is not null)
            ActivateGraph(active);
    }

    /// <summary>
    /// Starts a save for every stored graph without awaiting any of them, so save errors are not
    /// observed here.
    /// </summary>
    private void SaveGraphs()
    {
        var repo = Repository;
        if (repo is null) return;
        foreach (var graph in _graphs.Values)
            _ = repo.SaveAsync(graph);
    }

    /// <summary>
    /// Runs only once and clears just the port buffers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _portBuffers.Clear();
    }
}
