namespace TelreLia.Io.Dmx;

/// <summary>
/// Represents a single mapping of a DMX universe/channel range to LED strip segment.
/// </summary>
public class DmxMapping
{
    /// <summary>
    /// 170 LEDs × 3 channels = 510, the most whole RGB LEDs that fit in the 512 DMX channels.
    /// </summary>
    public const int MaxLedsPerUniverse = 170;
    public const int ChannelsPerLed = 3;
    public const int MaxDmxChannels = 512;

    /// <summary>
    /// Unique identifier for this mapping
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Whether this mapping is enabled
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// DMX Universe ID (1-63999 for Art-Net, 1-512 for single DMX)
    /// </summary>
    public int Universe { get; set; } = 1;

    /// <summary>
    /// Start channel within the universe (1-512)
    /// </summary>
    public int StartChannel { get; set; } = 1;

    /// <summary>
    /// Number of LEDs to map from this segment
    /// </summary>
    public int LedCount { get; set; } = MaxLedsPerUniverse;

    /// <summary>
    /// Starting LED position on the strip (1-indexed)
    /// </summary>
    public int StartLed { get; set; } = 1;

    /// <summary>
    /// End channel calculated from LED count
    /// </summary>
    public int EndChannel => StartChannel + (LedCount * ChannelsPerLed) - 1;

    /// <summary>
    /// End LED position
    /// </summary>
    public int EndLed => StartLed + LedCount - 1;

    /// <summary>
    /// Validates the mapping configuration
    /// </summary>
    public bool Validate(out string error)
    {
        // 63999 is the upper bound for every mapping here, whatever transport is in use.
        if (Universe < 1 || Universe > 63999)
        {
            error = "Universe must be between 1 and 63999";
            return false;
        }

        if (StartChannel < 1 || StartChannel > MaxDmxChannels)
        {
            error = $"Start channel must be between 1 and {MaxDmxChannels}";
            return false;
        }

        if (LedCount < 1)
        {
            error = "LED count must be at least 1";
            return false;
        }

        // This check runs before the end-channel check, so over 170 LEDs gets this message even
        // when the channel range would also overflow.
        if (LedCount > MaxLedsPerUniverse)
        {
            error = $"LED count cannot exceed {MaxLedsPerUniverse} per mapping";
            return false;
        }

        // Catches a valid start with too many LEDs: StartChannel 400 with 40 LEDs ends at 519 >
        // 512.
        if (EndChannel > MaxDmxChannels)
        {
            error = $"Mapping exceeds universe capacity (end channel {EndChannel} > {MaxDmxChannels})";
            return false;
        }

        if (StartLed < 1)
        {
            error = "Start LED must be at least 1";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Creates a default full-universe mapping for a given universe
    /// </summary>
    public static DmxMapping CreateDefault(int universe, int startLed = 1, int ledCount = MaxLedsPerUniverse)
    {
        // ledCount is clamped but not range-checked; zero or negative values pass through and are
        // only rejected by Validate.
        return new DmxMapping
        {
            Universe = universe,
            StartChannel = 1,
            LedCount = Math.Min(ledCount, MaxLedsPerUniverse),
            StartLed = startLed
        };
    }

    public override string ToString() =>
        $"Universe {Universe}, Ch {StartChannel}-{EndChannel} → LED {StartLed}-{EndLed} ({LedCount} LEDs)";
}
