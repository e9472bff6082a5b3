using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Dmx.Flow;

internal class TriggerState
{
    public bool PreviouslyMet { get; set; }
    public bool Toggled { get; set; }
    public bool HasFired { get; set; }
    public DateTime LastFireTime { get; set; }
}

internal class MapToAudioVolumeState
{
    /// <summary>
    /// Minimum change in applied volume required to reapply. Avoids flooding the
    /// audio pipeline when the DMX source jitters by a level or two per frame.
    /// </summary>
    public const float ChangeEpsilon = 0.001f;

    /// <summary>
    /// Last volume computed from an IN-RANGE input frame.
    /// </summary>
    public float? LastInRangeVolume { get; set; }

    /// <summary>
    /// The volume most recently passed to the audio subsystem. Used for the
    /// change-detection epsilon gate.
    /// </summary>
    public float? LastAppliedVolume { get; set; }

    /// <summary>
    /// Whether the previous universe frame was inside the configured range.
    /// </summary>
    public bool LastInputWasInRange { get; set; }

    /// <summary>
    /// Last time an apply was forced even when change-detection said it could
    /// be skipped.
    /// </summary>
    public DateTime LastFailsafeApplyTime { get; set; }
}

internal class CartwallTileTriggerState
{
    /// <summary>
    /// Floor on apply rate so a fast DMX animation can't spam Play/Stop on the
    /// tile.
    /// </summary>
    public const int MinApplyIntervalMs = 50;

    /// <summary>
    /// Nullable so that "never set" stays distinct from false.
    /// </summary>
    public bool? LastWasAbove { get; set; }
    public DateTime LastApplyTime { get; set; }

    /// <summary>
    /// In desiredState mode: what we last told the tile to be doing
    /// (true = playing, false = stopped).
    /// </summary>
    public bool? LastCommandedPlaying { get; set; }
}

public class DmxFlowPort
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public required DmxFlowPortDirection Direction { get; set; }
    /// <summary>
    /// Ports that don't set DataType get the enum's default value.
    /// </summary>
    public DmxFlowPortDataType DataType { get; set; }
}

public class DmxFlowNode
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public required string Label { get; set; }
    public required DmxFlowNodeType Type { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// Configuration for composite nodes (e.g., switch inputCount).
    /// Stored as a JSON-serializable dictionary.
    /// </summary>
    public Dictionary<string, object> Config { get; set; } = new();

    /// <summary>
    /// Ports are computed from the node type, not serialized.
    /// </summary>
    [JsonIgnore]
    public List<DmxFlowPort> Ports => GetPortsForType(Type, Config);

    /// <summary>
    /// Returns the fixed port set for a given node type.
    /// </summary>
    public static List<DmxFlowPort> GetPortsForType(DmxFlowNodeType type, Dictionary<string, object> config)
    {
        // Connections refer to these port ids through SourcePortId and TargetPortId. Renaming an
        // id makes existing connections that use it fail validation.
        return type switch
        {
            DmxFlowNodeType.UniverseInput => new()
            {
                new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.OutputSink => new()
            {
                new DmxFlowPort { Id = "in", Name = "Input", Direction = DmxFlowPortDirection.Input }
            },
            DmxFlowNodeType.UniverseMerge => new()
            {
                new DmxFlowPort { Id = "a", Name = "Universe A", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "b", Name = "Universe B", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.UniversePartialMerge => new()
            {
                new DmxFlowPort { Id = "a", Name = "Universe A", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "b", Name = "Universe B", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.UniverseVariableBlendMerge => new()
            {
                new DmxFlowPort { Id = "a", Name = "Universe A", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "b", Name = "Universe B", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "control", Name = "Control", Direction = DmxFlowPortDirection.Input, DataType = DmxFlowPortDataType.Control },
                new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.UniverseDataLossFallback => new()
            {
                new DmxFlowPort { Id = "primary", Name = "Primary", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "fallback", Name = "Fallback", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.Switch => BuildSwitchPorts(config),
            DmxFlowNodeType.ManualUniverseSwitcher => BuildManualUniverseSwitcherPorts(config),
            DmxFlowNodeType.Script => new()
            {
                new DmxFlowPort { Id = "in", Name = "Input", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.DmxTrigger => new()
            {
                new DmxFlowPort { Id = "in", Name = "Universe", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "trigger", Name = "Trigger", Direction = DmxFlowPortDirection.Output, DataType = DmxFlowPortDataType.Signal },
                new DmxFlowPort { Id = "passthrough", Name = "Pass-through", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.SendOsc => new()
            {
                new DmxFlowPort { Id = "trigger", Name = "Trigger", Direction = DmxFlowPortDirection.Input, DataType = DmxFlowPortDataType.Signal },
                new DmxFlowPort { Id = "in", Name = "Universe", Direction = DmxFlowPortDirection.Input }
            },
            DmxFlowNodeType.MapToAudioVolume => new()
            {
                new DmxFlowPort { Id = "in", Name = "Universe", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "passthrough", Name = "Pass-through", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.CartwallTileTrigger => new()
            {
                new DmxFlowPort { Id = "in", Name = "Universe", Direction = DmxFlowPortDirection.Input },
                new DmxFlowPort { Id = "passthrough", Name = "Pass-through", Direction = DmxFlowPortDirection.Output }
            },
            DmxFlowNodeType.GamepadData or DmxFlowNodeType.AccelerometerData =>
                new() { new DmxFlowPort { Id = "out", Name = "DMX Data", Direction = DmxFlowPortDirection.Output } },
            _ => new List<DmxFlowPort>()
        };
    }

    private static List<DmxFlowPort> BuildSwitchPorts(Dictionary<string, object> config)
    {
        int inputCount = ReadInputCount(config);

        // Order is control, then the inputs, then out. For example, inputCount 3 gives control,
        // in0, in1, in2, out. Lowering the count strands connections to removed inN ports, which
        // then fail validation as missing ports.
        var ports = new List<DmxFlowPort>
        {
            new() { Id = "control", Name = "Switch Control", Direction = DmxFlowPortDirection.Input, DataType = DmxFlowPortDataType.Control }
        };

        for (int i = 0; i < inputCount; i++)
        {
            // Ids are zero-based while display names are one-based: in0 is shown as "Input 1".
            ports.Add(new DmxFlowPort { Id = $"in{i}", Name = $"Input {i + 1}", Direction = DmxFlowPortDirection.Input });
        }

        ports.Add(new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output });
        return ports;
    }

    private static List<DmxFlowPort> BuildManualUniverseSwitcherPorts(Dictionary<string, object> config)
    {
        // Same input and output ports as a switch, but with no control port.
        int inputCount = ReadInputCount(config);
        var ports = new List<DmxFlowPort>();
        for (int i = 0; i < inputCount; i++)
        {
            ports.Add(new DmxFlowPort { Id = $"in{i}", Name = $"Input {i + 1}", Direction = DmxFlowPortDirection.Input });
        }

        ports.Add(new DmxFlowPort { Id = "out", Name = "Output", Direction = DmxFlowPortDirection.Output });
        return ports;
    }

    /// <summary>
    /// Reads the "inputCount" config value, which may have been deserialized
    /// from JSON as either an int, long, or JsonElement depending on how the
    /// dictionary was populated. Defaults to 2 and never goes below 2.
    /// </summary>
    private static int ReadInputCount(Dictionary<string, object> config)
    {
        int inputCount = 2;
        if (config.TryGetValue("inputCount", out var raw))
        {
            // Values below 2 are raised to 2. Any other stored type, such as a boxed double or
            // string, keeps the default of 2.
            if (raw is int i)
                inputCount = Math.Max(2, i);
            else if (raw is long l)
                inputCount = Math.Max(2, (int)l);
            else if (raw is JsonElement je && je.TryGetInt32(out var ji))
                inputCount = Math.Max(2, ji);
        }
        return inputCount;
    }
}

public class DmxFlowConnection
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public required string SourceNodeId { get; set; }
    public required string SourcePortId { get; set; }
    public required string TargetNodeId { get; set; }
    public required string TargetPortId { get; set; }
}

public class DmxFlowGraph : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public List<DmxFlowNode> Nodes { get; set; } = new();
    public List<DmxFlowConnection> Connections { get; set; } = new();
}

public static class DmxFlowValidator
{
    /// <summary>
    /// Validates a flow graph for common errors:
    /// - Source nodes with no outgoing connections
    /// - Sink nodes with no incoming connections
    /// - Cycles in the connection graph
    /// </summary>
    public static DmxFlowValidationResult Validate(DmxFlowGraph graph)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var nodeMap = new Dictionary<string, DmxFlowNode>();
        // TryAdd keeps the first node for a duplicated id, so connection checks and cycle labels
        // below resolve to that node. The duplicate itself is reported separately.
        foreach (var node in graph.Nodes)
            nodeMap.TryAdd(node.Id, node);

        // Check for empty graph
        if (graph.Nodes.Count == 0)
        {
            errors.Add("Flow graph has no nodes.");
            return new DmxFlowValidationResult(errors, warnings);
        }

        // Check for duplicate node IDs
        foreach (var dup in graph.Nodes.GroupBy(n => n.Id).Where(g => g.Count() > 1))
            errors.Add($"Duplicate node ID: {dup.Key}");

        // Check for duplicate connection IDs
        foreach (var dup in graph.Connections.GroupBy(c => c.Id).Where(g => g.Count() > 1))
            errors.Add($"Duplicate connection ID: {dup.Key}");

        // Check all connections reference valid nodes and ports
        foreach (var conn in graph.Connections)
        {
            if (!nodeMap.TryGetValue(conn.SourceNodeId, out var sourceNode))
            {
                errors.Add($"Connection {conn.Id}: source node '{conn.SourceNodeId}' not found.");
                // Skipping here gives a connection with a missing node exactly one error, and its
                // ports are not checked. The port checks below are independent, so one connection
                // can report both a source and a target port error.
                continue;
            }
            if (!nodeMap.TryGetValue(conn.TargetNodeId, out var targetNode))
            {
                errors.Add($"Connection {conn.Id}: target node '{conn.TargetNodeId}' not found.");
                continue;
            }

            var sourcePort = sourceNode.Ports.FirstOrDefault(p => p.Id == conn.SourcePortId);
            var targetPort = targetNode.Ports.FirstOrDefault(p => p.Id == conn.TargetPortId);
            if (sourcePort is null)
                errors.Add($"Connection {conn.Id}: source port '{conn.SourcePortId}' not found on node '{sourceNode.Label}'.");
            else if (sourcePort.Direction != DmxFlowPortDirection.Output)
                errors.Add($"Connection {conn.Id}: source port '{conn.SourcePortId}' is not an output.");
            if (targetPort is null)
                errors.Add($"Connection {conn.Id}: target port '{conn.TargetPortId}' not found on node '{targetNode.Label}'.");
            else if (targetPort.Direction != DmxFlowPortDirection.Input)
                errors.Add($"Connection {conn.Id}: target port '{conn.TargetPortId}' is not an input.");
        }

        // Check for multiple connections to the same input port
        foreach (var g in graph.Connections.GroupBy(c => c.TargetNodeId + ":" + c.TargetPortId).Where(g => g.Count() > 1))
            errors.Add($"Multiple connections to the same input port: {g.Key}");

        // Cycle detection via DFS
        if (HasCycles(graph, out var cyclePath))
        {
            // Ids with no matching node appear in the message as the raw id.
            var labels = string.Join(" -> ", cyclePath!.Select(id => nodeMap.TryGetValue(id, out var n) ? n.Label : id));
            errors.Add($"Cycle detected in flow graph: {labels}");
        }

        // Every connection endpoint counts as connected, including connections reported as broken
        // above.
        var connectedNodeIds = new HashSet<string>();
        foreach (var c in graph.Connections)
        {
            connectedNodeIds.Add(c.SourceNodeId);
            connectedNodeIds.Add(c.TargetNodeId);
        }
        foreach (var node in graph.Nodes.Where(n => !connectedNodeIds.Contains(n.Id)))
        {
            warnings.Add($"Node '{node.Label}' ({node.Id}) is not connected to anything.");
        }

        // Warn on universe input nodes with no endpoint selected.
        foreach (var univIn in graph.Nodes.Where(n => n.Type == DmxFlowNodeType.UniverseInput))
        {
            if (!HasNonEmptyString(univIn, "endpointId"))
            {
                warnings.Add($"Universe input '{univIn.Label}' has no endpoint selected.");
            }
        }

        // Script nodes with no script body pass their input through unchanged.
        foreach (var script in graph.Nodes.Where(n => n.Type == DmxFlowNodeType.Script))
        {
            if (!HasNonEmptyString(script, "script"))
            {
                warnings.Add($"Script node '{script.Label}' has no script configured - it will pass data through unchanged.");
            }
        }

        foreach (var output in graph.Nodes.Where(n => n.Type == DmxFlowNodeType.OutputSink))
        {
            // Any connection aimed at this node counts, whatever its port and whether or not it
            // passed the checks above.
            if (!graph.Connections.Any(c => c.TargetNodeId == output.Id))
            {
                warnings.Add($"Output '{output.Label}' has no input connected.");
            }
            if (!HasNonEmptyString(output, "endpointId"))
            {
                warnings.Add($"Output '{output.Label}' has no endpoint selected.");
            }
        }

        // Map to Audio Volume nodes target a mixer by endpoint id or by group
        // tag. Mixer mode without an endpoint (or group mode without a group
        // tag) means the node has nothing to act on. The master target is the
        // default when none is set.
        foreach (var mapNode in graph.Nodes.Where(n => n.Type == DmxFlowNodeType.MapToAudioVolume))
        {
            // A missing or null value falls back to "master", which needs neither an endpoint nor
            // a group tag. Target names are compared ignoring case.
            var target = GetString(mapNode, "target") ?? "master";
            if (string.Equals(target, "mixer", StringComparison.OrdinalIgnoreCase)
                && !HasNonEmptyString(mapNode, "endpointId"))
            {
                warnings.Add($"Map to Audio Volume node '{mapNode.Label}' targets a mixer but has no endpoint selected.");
            }
            if (string.Equals(target, "groupTag", StringComparison.OrdinalIgnoreCase)
                && !HasNonEmptyString(mapNode, "groupTag"))
            {
                warnings.Add($"Map to Audio Volume node '{mapNode.Label}' targets a group tag but has no groupTag configured.");
            }
        }

        // Play/Stop Cartwall Tile nodes do nothing when the page or tile
        // hasn't been chosen, or when both transition actions are "none".
        foreach (var cwNode in graph.Nodes.Where(n => n.Type == DmxFlowNodeType.CartwallTileTrigger))
        {
            // Missing either the page or the tile is enough to warn.
            if (!HasNonEmptyString(cwNode, "pageId") || !HasNonEmptyString(cwNode, "tileId"))
            {
                warnings.Add($"Play / Stop Cartwall Tile node '{cwNode.Label}' has no cartwall page/tile selected.");
            }
            // With these defaults, an unset action behaves as play above and stop below. Only an
            // explicit "none" on both sides raises the warning.
            var above = GetString(cwNode, "aboveAction") ?? "play";
            var below = GetString(cwNode, "belowAction") ?? "stop";
            if (string.Equals(above, "none", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(below, "none", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"Play / Stop Cartwall Tile node '{cwNode.Label}' has both actions set to none — it will do nothing.");
            }

            // DesiredState mode without a valid applyIntervalMs falls back
            // to the default interval; surface that to the user.
            var processMode = GetString(cwNode, "processMode") ?? "onChange";
            // Only desiredState mode needs the interval. The default mode, onChange, never warns
            // about it.
            if (string.Equals(processMode, "desiredState", StringComparison.OrdinalIgnoreCase) &&
                !HasValidPositiveInt(cwNode, "applyIntervalMs"))
            {
                warnings.Add($"Play / Stop Cartwall Tile node '{cwNode.Label}' uses desiredState mode but has no valid apply interval — defaulting to 500ms.");
            }
        }

        return new DmxFlowValidationResult(errors, warnings);
    }

    /// <summary>
    /// Returns true when the node's config has the named key set to a
    /// non-empty string (handles both raw strings and JsonElement values).
    /// </summary>
    private static bool HasNonEmptyString(DmxFlowNode node, string key)
    {
        if (!node.Config.TryGetValue(key, out var raw))
        {
            return false;
        }

        // Whitespace-only strings count as empty. Numbers and other value kinds count as not set.
        if (raw is string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        if (raw is JsonElement je && je.ValueKind == JsonValueKind.String)
        {
            return !string.IsNullOrWhiteSpace(je.GetString());
        }

        return false;
    }

    /// <summary>
    /// True when the node's config holds a positive number for the named
    /// key — handles raw ints, longs, doubles, strings and JsonElement-wrapped
    /// values.
    /// </summary>
    private static bool HasValidPositiveInt(DmxFlowNode node, string key)
    {
        // An explicit null entry is treated the same as a missing key.
        if (!node.Config.TryGetValue(key, out var raw) || raw == null)
        {
            return false;
        }

        // Strings must parse as a whole int. Numbers, whether boxed or inside a JsonElement, only
        // need to be above zero.
        switch (raw)
        {
            case int i: return i > 0;
            case long l: return l > 0;
            case double d: return d > 0;
            case string s:
                return int.TryParse(s, out var parsedString) && parsedString > 0;
            case JsonElement je:
                if (je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var jd))
                {
                    return jd > 0;
                }

                if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var jParsed))
                {
                    return jParsed > 0;
                }

                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads a string value out of node.Config across the same shape
    /// variations HasNonEmptyString handles.
    /// </summary>
    private static string? GetString(DmxFlowNode node, string key)
    {
        if (!node.Config.TryGetValue(key, out var raw))
        {
            return null;
        }

        if (raw is string s)
        {
            return s;
        }

        if (raw is JsonElement je && je.ValueKind == JsonValueKind.String)
        {
            return je.GetString();
        }

        // Other value types fall back to their ToString text. A missing key or null value returns
        // null, so callers apply their own defaults.
        return raw?.ToString();
    }

    private static bool HasCycles(DmxFlowGraph graph, out List<string>? cyclePath)
    {
        cyclePath = new();
        var adj = new Dictionary<string, List<string>>();
        // Assigning by key means nodes sharing a duplicated id also share one adjacency list.
        foreach (var node in graph.Nodes)
            adj[node.Id] = new();
        foreach (var conn in graph.Connections)
        {
            // Edges from unknown source nodes are dropped. Edges to unknown targets are kept, but
            // such a target has no adjacency list, so the walk ends there without a cycle. Both
            // cases are already reported as connection errors.
            if (adj.ContainsKey(conn.SourceNodeId))
                adj[conn.SourceNodeId].Add(conn.TargetNodeId);
        }

        var visited = new HashSet<string>();
        var inStack = new HashSet<string>();
        var parent = new Dictionary<string, string>();

        foreach (var node in graph.Nodes)
        {
            // Starting a search from every unvisited node covers disconnected parts of the graph.
            // Only the first cycle found is reported, and which one that is depends on node order.
            if (!visited.Contains(node.Id) && DfsCycle(node.Id, adj, visited, inStack, parent, out cyclePath))
                return true;
        }

        cyclePath = new();
        return false;
    }

    private static bool DfsCycle(
        string nodeId,
        Dictionary<string, List<string>> adj,
        HashSet<string> visited,
        HashSet<string> inStack,
        Dictionary<string, string> parent,
        out List<string> cyclePath)
    {
        cyclePath = new();
        visited.Add(nodeId);
        inStack.Add(nodeId);

        if (adj.TryGetValue(nodeId, out var neighbors))
        {
            foreach (var neighbor in neighbors)
            {
                if (!visited.Contains(neighbor))
                {
                    parent[neighbor] = nodeId;
                    if (DfsCycle(neighbor, adj, visited, inStack, parent, out cyclePath))
                        return true;
                }
                else if (inStack.Contains(neighbor))
                {
                    // Reconstruct cycle path
                    cyclePath = new List<string> { neighbor };
                    // Walks parent links back from the node that closed the cycle, inserting each
                    // just after the head, so the path reads in edge order. For edges A->B, B->C,
                    // C->A it yields [A, B, C, A]; a self-loop on A yields [A, A].
                    string? current = nodeId;
                    while (current != null && current != neighbor)
                    {
                        cyclePath.Insert(1, current);
                        current = parent.GetValueOrDefault(current);
                    }
                    cyclePath.Add(neighbor);
                    return true;
                }
            }
        }

        // Removing the node from the stack on the way out is what separates a back edge, which is
        // a cycle, from an edge into a branch already finished, which is not.
        inStack.Remove(nodeId);
        return false;
    }
}

/// <summary>
/// IsValid depends only on Errors; warnings never make a graph invalid.
/// </summary>
public class DmxFlowValidationResult
{
    public List<string> Errors { get; }
    public List<string> Warnings { get; }
    public bool IsValid => Errors.Count == 0;

    public DmxFlowValidationResult(List<string> errors, List<string> warnings)
    {
        Errors = errors;
        Warnings = warnings;
    }
}
