namespace TelreLia.Core.Decks;

/// <summary>A surface's position inside a deck ([DeckNavigationService] state). A ref is EITHER a static
/// deck page (the older default, carried as a bare page id) OR a dynamic plugin page — never both; e.g. a
/// plugin drill is an <c>InstanceId</c> + <c>PluginPageId = "page/submenus/opacity"</c>.
/// The serialized <see cref="Key"/> is what persists in each surface's history pile: a bare page id for static
/// (old-pile compatible) or <c>dyn:{instanceId}:{pluginPageId}</c> for dynamic.</summary>
public sealed record DeckPageRef
{
    public const string DynamicPrefix = "dyn:";

    /// <summary>A deck page id ([DeckPage].Id) when <see cref="IsDynamic"/> is false.</summary>
    public string? PageId { get; init; }
    /// <summary>Provider instance id — a dynamic (plugin page tree) ref targeting this provider.</summary>
    public string? InstanceId { get; init; }
    /// <summary>The provider page id (e.g. "page/submenus/opacity") for a dynamic ref.</summary>
    public string? PluginPageId { get; init; }
    /// <summary>
    /// Dynamic is decided only by InstanceId. PageId is ignored once InstanceId is set.
    /// </summary>
    public bool IsDynamic => InstanceId is not null;

    public static DeckPageRef Static(string pageId) => new() { PageId = pageId };
    public static DeckPageRef Dynamic(string instanceId, string pluginPageId) =>
        new() { InstanceId = instanceId, PluginPageId = pluginPageId };

    /// <summary>Serialized per-surface persistence key: the bare page id (static — backward compatible with the
    /// older bare-page-id pile format) or <c>dyn:{instanceId}:{pluginPageId}</c> (dynamic).</summary>
    public string Key => IsDynamic ? $"{DynamicPrefix}{InstanceId}:{PluginPageId}" : PageId ?? "";

    /// <summary>
    /// Null or empty gives null. Any key without the prefix is treated as a static page id,
    /// whatever it contains.
    /// </summary>
    public static DeckPageRef? ParseKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (!key.StartsWith(DynamicPrefix, StringComparison.Ordinal)) return Static(key);
        var rest = key[DynamicPrefix.Length..];
        // Splits at the first colon, so the instance id cannot contain ':' but the page id can.
        // "dyn:a:p/x:y" gives instance "a" and page "p/x:y".
        var sep = rest.IndexOf(':');
        // An empty instance or page part, or a missing colon, yields null rather than a
        // half-filled ref.
        if (sep <= 0 || sep >= rest.Length - 1) return null; // malformed → self-heals on read
        return Dynamic(rest[..sep], rest[(sep + 1)..]);
    }
}
