namespace TelreLia.Io.Resolume;

/// <summary>
/// Maps a window of the slot timeline onto a composition clip (layer/clip), with the media position the
/// window starts at and optional per-mapping timing overrides.
/// </summary>
public class ClipMapping
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Title { get; set; } = string.Empty;
    public int Layer { get; set; } = 1;
    public int Clip { get; set; } = 1;

    /// <summary>Slot time at which the window starts.</summary>
    public long WindowStartMs { get; set; }

    /// <summary>Window length; zero or less never matches.</summary>
    public long WindowLengthMs { get; set; }

    /// <summary>Media position of the clip at the window start.</summary>
    public long MediaOffsetMs { get; set; }

    /// <summary>Replaces the global offset when set.</summary>
    public int? OffsetOverrideMs { get; set; }

    /// <summary>Replaces the global drift tolerance when set.</summary>
    public int? DriftToleranceOverrideMs { get; set; }

    /// <summary>Connect the clip when its window becomes active.</summary>
    public bool AutoConnectClip { get; set; }

    /// <summary>Connect the whole column when the window becomes active.</summary>
    public bool AutoConnectColumn { get; set; }

    /// <summary>Re-connect even after the operator disconnected the clip inside the window.</summary>
    public bool OverrideOperatorDisconnect { get; set; }
}
