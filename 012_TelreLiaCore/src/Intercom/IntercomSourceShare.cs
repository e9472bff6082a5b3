/*
 * Classifies SFU participant identities when one source publish is shared into destination rooms.
 * Loop identities, marked by fixed prefixes, are always ignored; ingest and generator prefixes or
 * the bps.ingest attribute mark real source publishers. PickPublisherIdentity uses these tests to
 * choose the participant to forward, and SharedSfuLog only formats a log line.
 */
namespace TelreLia.Core.Intercom;

/// <summary>
/// One SFU publish from a real source room → many <c>destination.*</c> rooms (forward, no republish).
/// </summary>
public static class IntercomSourceShare
{
    public readonly record struct PublisherHint(
        string Identity,
        IReadOnlyDictionary<string, string>? Attributes = null);

    public static bool IsLoopIdentity(string? identity)
    {
        if (string.IsNullOrWhiteSpace(identity))
            return false;
        return identity.StartsWith("bridge-src-", StringComparison.Ordinal)
               || identity.StartsWith("monitor:", StringComparison.Ordinal)
               || identity.StartsWith("egress:", StringComparison.Ordinal)
               || identity.StartsWith("preview:", StringComparison.Ordinal);
    }

    public static bool IsSourcePublisher(string? identity, IReadOnlyDictionary<string, string>? attributes = null)
    {
        // Loop identities are rejected before the prefix and attribute checks, so a loop
        // participant whose bps.ingest attribute is "1" still does not count as a source.
        if (string.IsNullOrWhiteSpace(identity) || IsLoopIdentity(identity))
            return false;
        if (identity.StartsWith("ingest:", StringComparison.Ordinal)
            || identity.StartsWith("generator:", StringComparison.Ordinal))
            return true;
        // The attribute must equal "1" exactly; "true" or a missing key leaves the participant a
        // non-source.
        return attributes != null
               && attributes.TryGetValue("bps.ingest", out string? v)
               && v == "1";
    }

    /// <summary>Pinned / linked roster targets use source media; never mux raw mobile contributor audio on top.</summary>
    public static bool SkipChannelAudioIdentity(string? identity)
        => !string.IsNullOrWhiteSpace(identity)
           && (identity.StartsWith("ingest:", StringComparison.Ordinal)
               || identity.StartsWith("generator:", StringComparison.Ordinal));

    public static string? PickPublisherIdentity(IEnumerable<PublisherHint> hints)
    {
        string? firstFallback = null;
        // A source publisher returns at once; otherwise the first non-loop identity is kept:
        // ["monitor:a", "mobile-1", "ingest:cam"] gives "ingest:cam", and without the last entry
        // "mobile-1". Null means there was no usable hint.
        foreach (PublisherHint hint in hints)
        {
            if (IsLoopIdentity(hint.Identity))
                continue;
            if (IsSourcePublisher(hint.Identity, hint.Attributes))
                return hint.Identity;
            firstFallback ??= hint.Identity;
        }

        return firstFallback;
    }

    public static string SharedSfuLog(string sourceName, string identity, string destRoom, bool forwarded)
    {
        if (!forwarded)
            return $"Shared SFU: republish {sourceName} → {destRoom} (forward unavailable)";
        return $"Shared SFU: one publish {identity} ({sourceName}) → {destRoom} (forward, no republish)";
    }
}
