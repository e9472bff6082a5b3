namespace TelreLia.Core.Decks;

/// <summary>
/// Context-driven Action Deck page.
/// Unlike static pages (built at edit time,
/// matched by PageMatch rules), a provider's pages are resolved at runtime from an
/// already-running resource instance: a Media Feed Set instance's feeds, an AI endpoint
/// instance's conversations (AI conversation
/// surface-driver pages) and so on, without persisting a full copy of the target
/// application's state into the deck document.
/// </summary>
public interface IDeckPageProvider
{
    /// <summary>
    /// Stable id referenced from deck documents, so it must not change between runs.
    /// </summary>
    string Id { get; }
    string Label { get; }

    /// <summary>
    /// Pages are resolved from live instances, so the list can differ between calls.
    /// </summary>
    Task<IReadOnlyList<DeckProviderPage>> ListPagesAsync(CancellationToken ct = default);

    /// <param name="rows">PageGrid rows of the surface the page is rendered for;
    /// 0 means fixed-size, otherwise the grid conforms to the source rather than a
    /// hardcoded default.</param>
    /// <param name="cols">PageGrid cols per rows, same rules as rows.</param>
    Task<DeckPage?> RenderPageAsync(string pageId, int rows, int cols, CancellationToken ct = default);

    /// <summary>Raised when this provider's pages may have changed (for example a Media Feed Set
    /// instance was renamed or its output set shrank) so open Action Deck surfaces can
    /// re-list without waiting for the next drive.</summary>
    event Action<IReadOnlyList<string>> PagesInvalidated;
}
