namespace TelreLia.Core.Intercom;

/// <summary>
/// Continuity color/emphasis rules shared with the controller HUD.
/// RTT ≥150 ms and loss ≥3% are notable. Layer is neutral.
/// </summary>
public static class RtcLinkObservability
{
    /// <summary>Round-trip time (ms) at or above this is notable in the HUD.</summary>
    public const int NotableRttMs = 150;

    /// <summary>Packet-loss percent at or above this is notable in the HUD.</summary>
    public const double NotableLossPct = 3.0;

    /// <summary>
    /// A null RTT, meaning not measured yet, is never notable.
    /// </summary>
    public static bool IsDelayNotable(int? rttMs) =>
        rttMs is { } rtt && rtt >= NotableRttMs;

    public static bool IsLossNotable(double? lossPct) =>
        lossPct is { } loss && loss >= NotableLossPct;

    /// <summary>Neutral layer label; never a health color threshold.</summary>
    public static string LayerLabel(string? quality)
    {
        // Single letters map to tiers as shown; unknown labels pass through in lowercase.
        var q = (quality ?? "").Trim().ToLowerInvariant();
        return q switch
        {
            "high" or "f" => "high",
            "medium" or "mid" or "h" => "medium",
            "low" or "q" => "low",
            "" or "—" => "—",
            _ => q,
        };
    }
}
