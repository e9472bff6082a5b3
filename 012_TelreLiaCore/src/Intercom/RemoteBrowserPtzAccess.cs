using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLia.Core.Intercom;

/// <summary>
/// The allow/deny decision for a remote-browser PTZ action, separated from the transport so
/// it can be decided and tested without a running browser.
///
/// <para>The decision uses the slot's return feeds —
/// <see cref="RemoteBrowserSlot.DefaultReturnFeeds"/> and
/// <see cref="RemoteBrowserSlot.OptionalReturnFeeds"/>.</para>
/// </summary>
public static class RemoteBrowserPtzAccess
{
    /// <summary>Media values that carry video. <c>"both"</c> is the audio-and-video media token.</summary>
    public static bool IsVideoMedia(string? media) =>
        string.IsNullOrWhiteSpace(media) || media is "video" or "mixed" or "both";

    /// <summary>
    /// The wire <c>source</c> identifiers a remote browser may point PTZ at: its return
    /// feeds, default and optional together, ordered by their order and de-duplicated.
    /// </summary>
    public static IReadOnlyList<string> AllowedReturnSourceIds(RemoteBrowserSlot slot)
    {
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Both lists are sorted together by Order. OrderBy is stable, so on equal Order default
        // feeds come before optional ones.
        foreach (var feed in slot.DefaultReturnFeeds.Concat(slot.OptionalReturnFeeds)
                                     .OrderBy(f => f.Order))
        {
            if (string.IsNullOrWhiteSpace(feed.SourceId)) continue;
            // When a source id repeats, the first one in sorted order is kept. Matching is
            // ordinal, so "Cam1" and "cam1" are distinct.
            if (!seen.Add(feed.SourceId)) continue;
            ids.Add(feed.SourceId);
        }
        return ids;
    }

    /// <summary>
    /// True when <paramref name="sourceId"/> is one of the slot's return feeds.
    /// An empty or whitespace source id is never allowed.
    /// </summary>
    public static bool IsAllowed(RemoteBrowserSlot slot, string? sourceId)
    {
        // Blank ids never enter the allowed list, so this early return gives the same answer
        // without building the list.
        if (string.IsNullOrWhiteSpace(sourceId)) return false;
        return AllowedReturnSourceIds(slot).Contains(sourceId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Video source ids in feed order, de-duplicated.
    /// </summary>
    public static string[] VideoSourceIdsFromFeeds(IEnumerable<RemoteBrowserFeedCapabilityHint> feeds)
    {
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var feed in feeds)
        {
            if (string.IsNullOrWhiteSpace(feed.SourceId)) continue;
            // A feed with blank or null media counts as video and is kept. Kinds such as "audio"
            // are dropped, and the match is case-sensitive.
            if (!IsVideoMedia(feed.Media)) continue;
            if (seen.Add(feed.SourceId)) ids.Add(feed.SourceId);
        }
        return ids.ToArray();
    }
}

/// <summary>A remote browser feed's source id and media kind.</summary>
public readonly record struct RemoteBrowserFeedCapabilityHint(string SourceId, string Media);
