using System.Text.Json.Serialization;

namespace TelreLia.Core.Dmx.Flow;

/// <summary>
/// Runtime/UI emission for effectively rendered changes after active-show write-permission
/// gating. These are transient events, not a required server-side DTO model.
/// </summary>
public enum DmxFlowChangeType { Added, Updated, Removed }

/// <summary>
/// Which input a failover switch is currently passing through.
/// </summary>
public enum DmxFlowFailoverSource { Primary, Transitioning, Fallback }

/// <summary>
/// Serialized as names, so member renames change persisted flow files.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DmxFlowMergeMode { HTP, LTP }
