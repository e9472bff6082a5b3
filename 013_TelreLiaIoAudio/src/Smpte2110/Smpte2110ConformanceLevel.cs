namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>ST 2110-30 receiver conformance level (packet time and channel limits).</summary>
public enum Smpte2110ConformanceLevel
{
    A,
    B,
    C,
}
