using TelreLia.Core.Storage;

namespace TelreLia.Core.Timecode;

/// <summary>
/// A timecode control slot - independent timeline with its own frame rate and controls.
/// </summary>
public class TimecodeSlot : IHasId
{
    /// <summary>Unique slot identifier.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>Human-readable name.</summary>
    public string Name { get; set; } = "Untitled Slot";

    /// <summary>Slot number (1-based, for OSC addressing /tc/1, /tc/2, etc.).</summary>
    public int SlotNumber { get; set; }

    /// <summary>Frame rate for this slot.</summary>
    public FrameRate FrameRate { get; set; } = FrameRate.Fps24;

    /// <summary>Current timecode.</summary>
    public Timecode CurrentTimecode { get; set; } = Timecode.Zero;

    /// <summary>Current state.</summary>
    public SlotState State { get; set; }

    /// <summary>Primary source for timecode input ("internal" for internal clock).</summary>
    public string PrimarySource { get; set; } = "internal";

    /// <summary>Fallback source if primary fails.</summary>
    public string? FallbackSource { get; set; }

    /// <summary>Whether failover to fallback is enabled.</summary>
    public bool FailoverEnabled { get; set; } = true;

    /// <summary>Whether jam sync (one-time sync) is enabled.</summary>
    public bool JamSyncEnabled { get; set; }

    /// <summary>Timecode offset (added to input timecode).</summary>
    public Timecode Offset { get; set; } = Timecode.Zero;

    /// <summary>Current sync status.</summary>
    public SyncStatus SyncStatus { get; set; }

    /// <summary>IDs of output endpoints this slot broadcasts to.</summary>
    public List<string> OutputEndpointIds { get; set; } = new();

    /// <summary>
    /// Per-output timecode offset in ms. Before sending to a bound output,
    /// the slot's current timecode is shifted by this amount.
    /// Positive = output receives timecode AHEAD. Negative = BEHIND.
    /// </summary>
    public List<TimecodeOutputBinding> OutputBindings { get; set; } = new();

    /// <summary>Set of IDs of outputs where broadcasting is ENABLED.</summary>
    public HashSet<string> EnabledOutputs { get; set; } = new();

    /// <summary>Input source identifier (e.g., "ltc:<audioDeviceId>" for LTC input).</summary>
    public string? InputEndpointId { get; set; }

    /// <summary>Whether this slot is sourced from internal app clock.</summary>
    public bool IsInternalSource => string.IsNullOrEmpty(InputEndpointId) &&
                                    PrimarySource.Equals("internal", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this slot is currently running.</summary>
    public bool IsRunning => State == SlotState.Playing || 
                             State == SlotState.Following;

    /// <summary>Whether this slot is active for output (broadcasting).</summary>
    public bool IsOutputActive => State != SlotState.Stopped;

    public ResolumeOutputConfig? ResolumeOutputConfig { get; set; }

    /// <summary>Saved timecode positions for quick recall.</summary>
    public List<TimePreset> Presets { get; set; } = new();

    /// <summary>Time-based automation points that trigger actions at specific timecodes.</summary>
    public List<TimecodeAutoPoint> AutoPoints { get; set; } = new();

    /// <summary>Created timestamp.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Last modified timestamp.</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Advance timecode by one frame.
    /// </summary>
    public void AdvanceFrame()
    {
        // FromFrameNumber wraps at 24 hours, so running past 23:59:59 continues from 00:00:00:00.
        CurrentTimecode = CurrentTimecode.AddFrame(FrameRate);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set timecode manually (goto).
    /// </summary>
    public void SetTimecode(Timecode timecode)
    {
        // Stored as given, with no range check against the frame rate.
        CurrentTimecode = timecode;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reset to zero.
    /// </summary>
    public void Reset()
    {
        CurrentTimecode = Timecode.Zero;
        // SyncStatus is left as it was; Stop is the path that sets Offline.
        State = SlotState.Stopped;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Start the slot.
    /// </summary>
    public void Start()
    {
        // Only Playing slots are advanced by the manager's frame tick. A slot with any input
        // endpoint or a non-internal primary source becomes Following instead.
        State = IsInternalSource ? SlotState.Playing : SlotState.Following;
        SyncStatus = IsInternalSource ? SyncStatus.Internal : SyncStatus.Locked;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Pause the slot.
    /// </summary>
    public void Pause()
    {
        State = SlotState.Paused;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stop the slot.
    /// </summary>
    public void Stop(bool reset = false)
    {
        State = SlotState.Stopped;
        // Always marks the slot offline, including when a preset or an auto point stops it.
        SyncStatus = SyncStatus.Offline;
        if (reset)
            CurrentTimecode = Timecode.Zero;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Create a copy of this slot (for cloning/duplication).
    /// </summary>
    public TimecodeSlot Clone()
    {
        // The copy gets a fresh Id, new timestamps and slot number 0, so AddSlot assigns it a free
        // number. Output endpoint IDs, output bindings, presets, the input endpoint and the media
        // output config are not carried over. Enabled outputs and auto points go into new
        // collections.
        return new TimecodeSlot
        {
            Name = $"{Name} (Copy)",
            FrameRate = FrameRate,
            CurrentTimecode = CurrentTimecode,
            State = SlotState.Stopped,
            PrimarySource = PrimarySource,
            FallbackSource = FallbackSource,
            FailoverEnabled = FailoverEnabled,
            JamSyncEnabled = JamSyncEnabled,
            Offset = Offset,
            SyncStatus = SyncStatus.Offline,
            EnabledOutputs = new HashSet<string>(EnabledOutputs),
            AutoPoints = AutoPoints.Select(point => point.Clone()).ToList(),
        };
    }
}

/// <summary>
/// Per-output timecode offset binding.
/// </summary>
public class TimecodeOutputBinding
{
    /// <summary>Output endpoint ID.</summary>
    public string EndpointId { get; set; } = string.Empty;

    /// <summary>
    /// Offset in ms added to timecode before sending.
    /// Positive = output runs AHEAD. Negative = output runs BEHIND.
    /// </summary>
    public int OffsetMs { get; set; }
}

/// <summary>
/// Per-video-output configuration: which slot timecode ranges map to which clips.
/// Each endpoint can have multiple ranges (each with its own timeline + clip).
/// </summary>
public class ResolumeOutputConfig
{
    /// <summary>The video output endpoint ID.</summary>
    public string EndpointId { get; set; } = string.Empty;

    /// <summary>Timeline ranges mapped to output clips.</summary>
    public List<ResolumeTimeRange> Ranges { get; set; } = new();
}

/// <summary>
/// A time range on the slot timeline that maps to a specific clip in Media Server.
/// Timecode is proportional (clip stretches to fill the range duration).
/// </summary>
public class ResolumeTimeRange
{
    /// <summary>ID of this range (unique within endpoint).</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>Layer (row) in Media Server.</summary>
    public int Row { get; set; } = 1;

    /// <summary>Comp column containing this clip.</summary>
    public int Col { get; set; } = 1;

    /// <summary>Clip name/title in Media Server (e.g., "Scene1", "Titles").</summary>
    public string? ClipName { get; set; }

    /// <summary>Range start time in timeline seconds.</summary>
    public double StartTime { get; set; }

    /// <summary>Range end time in timeline seconds.</summary>
    public double EndTime { get; set; }

    /// <summary>Auto-play clip when slot hits start time.</summary>
    public bool AutoActivate { get; set; } = true;

    /// <summary>Auto-play the column at range start.</summary>
    public bool AutoActivateColumn { get; set; }

    /// <summary>Clip offset.</summary>
    public double ClipOffset { get; set; }
}

/// <summary>
/// A saved timecode preset (label notes / shortcut for goto).
/// </summary>
public class TimePreset
{
    /// <summary>Unique identifier.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>Preset display name.</summary>
    public string Name { get; set; } = "Preset";

    /// <summary>Target timecode this preset jumps to.</summary>
    public Timecode Timecode { get; set; } = Timecode.Zero;

    /// <summary>Optional behavior: set timecode and optionally run/pause.</summary>
    public PresetBehavior Behavior { get; set; }
}

/// <summary>
/// Time-based automation point: performs an action when timecode reaches or re-enters the point.
/// </summary>
public class TimecodeAutoPoint
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    public Timecode Timecode { get; set; } = Timecode.Zero;

    public bool Enabled { get; set; } = true;

    public AutoPointAction Action { get; set; }

    /// <summary>
    /// The copy gets a new Id; its timecode, action and enabled flag are copied.
    /// </summary>
    public TimecodeAutoPoint Clone() => new()
    {
        Timecode = Timecode,
        Action = Action,
        Enabled = Enabled,
    };
}
