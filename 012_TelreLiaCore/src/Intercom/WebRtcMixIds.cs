/*
 * Builds mix ids of the form "mix:<kind>:<suffix>" and tells the derived kinds apart by prefix.
 * IsProtected is true only for the contribute, ingest, intercom and generator prefixes, so custom
 * ids and unprefixed ids are never protected.
 */
namespace TelreLia.Core.Intercom;

/// <summary>
/// Canonical id builders for authored and derived mixes. Prefixed ids keep
/// mix kinds distinguishable when they coexist.
/// </summary>
public static class WebRtcMixIds
{
    public const string CustomPrefix = "mix:custom:";

    public static string Contribute(string sessionId) => $"mix:contribute:{sessionId}";

    public static string Ingest(string ingestId) => $"mix:ingest:{ingestId}";

    public static string Intercom(string channelId) => $"mix:intercom:{channelId}";

    public static string Generator(string generatorId) => $"mix:generator:{generatorId}";

    /// <summary>
    /// A blank suffix gets the first 12 hex characters of a new GUID. A given suffix is trimmed but
    /// not checked against existing ids.
    /// </summary>
    public static string Custom(string? suffix = null) =>
        CustomPrefix + (string.IsNullOrWhiteSpace(suffix) ? Guid.NewGuid().ToString("N")[..12] : suffix.Trim());

    public static bool IsProtected(string? id) =>
        !string.IsNullOrWhiteSpace(id)
        && (id.StartsWith("mix:contribute:", StringComparison.Ordinal)
            || id.StartsWith("mix:ingest:", StringComparison.Ordinal)
            || id.StartsWith("mix:intercom:", StringComparison.Ordinal)
            || id.StartsWith("mix:generator:", StringComparison.Ordinal));
}
