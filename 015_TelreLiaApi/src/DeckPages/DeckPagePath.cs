namespace TelreLia.Api.DeckPages;

/// <summary>Reads the provider page ids that DeckPageBuilder.PagedPage's Prev/Next keys drill to.</summary>
internal static class DeckPagePath
{
    /// <summary>
    /// Splits "{base}/{n}" into the base and the 1-based screen number; an id without a numeric
    /// last segment is screen 1 of itself.
    /// </summary>
    public static (string BaseId, int PageNum) Split(string pageId)
    {
        var slash = pageId.LastIndexOf('/');
        if (slash > 0 && int.TryParse(pageId[(slash + 1)..], out var n))
            return (pageId[..slash], n);
        return (pageId, 1);
    }
}
