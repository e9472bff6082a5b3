using TelreLia.Core.Decks;

namespace TelreLia.Api;

/// <summary>
/// Serves decks to control surfaces: each surface's current view (a static deck page or a page a
/// provider renders), navigation, control triggers, feedback overrides and encoder panels, and
/// the events that tell surfaces to refresh.
/// </summary>
public sealed class DeckSurfaceHost : IDeckSurfaceHost
{
    private readonly DeckStore _decks;
    private readonly DeckNavigationService _navigation;
    private readonly DeckTriggerService _triggers;
    private readonly DeckFeedbackService _feedback;
    private readonly DeckDynamicPageService _dynamicPages;

    public DeckSurfaceHost(DeckStore decks, DeckNavigationService navigation, DeckTriggerService triggers,
        DeckFeedbackService feedback, DeckDynamicPageService dynamicPages)
    {
        _decks = decks;
        _navigation = navigation;
        _triggers = triggers;
        _feedback = feedback;
        _dynamicPages = dynamicPages;

        _navigation.Navigated += (deckId, surfaceId, _) => SurfaceViewChanged?.Invoke(deckId, surfaceId);
        _decks.Changed += deckId => DeckChanged?.Invoke(deckId);
        _feedback.Changed += (deckId, pageId, row, col, style) => FeedbackChanged?.Invoke(deckId, pageId, row, col, style);
        _dynamicPages.PagesInvalidated += OnPagesInvalidated;
    }

    /// <inheritdoc />
    public event Action<string, string>? SurfaceViewChanged;

    /// <inheritdoc />
    public event Action<string, string, int, int, DeckStyleOverride>? FeedbackChanged;

    /// <inheritdoc />
    public event Action<string>? DeckChanged;

    /// <inheritdoc />
    public Task<ActionDeck?> GetDeckAsync(string deckId) => _decks.GetAsync(deckId);

    /// <summary>
    /// The surface's current page: a static page of the deck, or a provider's page rendered for
    /// the deck's grid. A dynamic page that no longer renders falls back to the deck's default
    /// page; a deck that no longer exists gives an empty "(deck gone)" page.
    /// </summary>
    public async Task<DeckSurfaceView> GetViewAsync(string deckId, string surfaceId)
    {
        var deck = await _decks.GetAsync(deckId);
        if (deck is null)
            return new DeckSurfaceView(DeckPageRef.Static(""), new DeckPage { Id = "", Name = "(deck gone)" }, "(deck gone)");

        var current = _navigation.GetCurrent(deck, surfaceId);
        if (current.IsDynamic)
        {
            var rendered = await _dynamicPages.RenderAsync(current, deck.Rows, deck.Cols);
            if (rendered is not null) return new DeckSurfaceView(current, rendered, rendered.Name);
            current = DeckNavigationService.DefaultRef(deck);
        }

        var page = deck.Pages.FirstOrDefault(p => p.Id == current.PageId);
        return page is null
            ? new DeckSurfaceView(current, new DeckPage { Id = "", Name = deck.Name }, deck.Name)
            : new DeckSurfaceView(current, page, page.Name);
    }

    /// <summary>
    /// Moves the surface to the deck's page with that id, else the first with that name (any
    /// case); does nothing when the deck or page is unknown.
    /// </summary>
    public async Task NavigateToPageAsync(string deckId, string surfaceId, string pageIdOrName)
    {
        var deck = await _decks.GetAsync(deckId);
        if (deck is null) return;
        var page = FindPage(deck, pageIdOrName);
        if (page is null) return;
        _navigation.Navigate(deck, surfaceId, DeckPageRef.Static(page.Id));
    }

    /// <summary>Fires the control at (row, col) of the surface's current page; null when it ran, else the error.</summary>
    public async Task<string> TriggerAsync(string deckId, string surfaceId, int row, int col, string evt,
        double? steps = null, CancellationToken ct = default)
    {
        var deck = await _decks.GetAsync(deckId);
        if (deck is null) return $"Deck '{deckId}' not found";
        var view = await GetViewAsync(deckId, surfaceId);
        return (await _triggers.TriggerAsync(deck, view.Page, surfaceId, row, col, evt, steps, ct))!;
    }

    /// <summary>Fires the control at (row, col) of a static page without moving the surface; null when it ran, else the error.</summary>
    public async Task<string> TriggerStaticPageAsync(string deckId, string pageId, string surfaceId, int row, int col,
        string evt, double? steps = null, CancellationToken ct = default)
    {
        var deck = await _decks.GetAsync(deckId);
        if (deck is null) return $"Deck '{deckId}' not found";
        var page = deck.Pages.FirstOrDefault(p => p.Id == pageId);
        if (page is null) return $"Page '{pageId}' not found in deck '{deck.Name}'";
        return (await _triggers.TriggerAsync(deck, page, surfaceId, row, col, evt, steps, ct))!;
    }

    /// <summary>The control's current feedback override; empty when no rule holds.</summary>
    public DeckStyleOverride GetFeedbackOverride(string deckId, string pageId, int row, int col) =>
        _feedback.Get(deckId, pageId, row, col) ?? new DeckStyleOverride();

    /// <summary>
    /// One panel per encoder: the page's rotary controls in row, then column order (label and
    /// subtitle as value text), padded with blank panels.
    /// </summary>
    public IReadOnlyList<EncoderLcdPanel> GetEncoderLcdPanels(string deckId, DeckPage page, int encoderCount)
    {
        var panels = page.Controls
            .Where(c => c.Type == DeckControlTypes.Rotary)
            .OrderBy(c => c.Row).ThenBy(c => c.Col)
            .Take(Math.Max(0, encoderCount))
            .Select(c => new EncoderLcdPanel(c.Style.Label ?? "", true, null, null, c.Style.Subtitle ?? "", DeckControlTypes.Rotary))
            .ToList();
        while (panels.Count < encoderCount)
            panels.Add(new EncoderLcdPanel("", false, null, null, "—", "empty"));
        return panels;
    }

    /// <summary>The page with that id, else the first with that name (any case).</summary>
    public static DeckPage? FindPage(ActionDeck deck, string pageIdOrName) =>
        deck.Pages.FirstOrDefault(p => p.Id == pageIdOrName)
        ?? deck.Pages.FirstOrDefault(p => string.Equals(p.Name, pageIdOrName, StringComparison.OrdinalIgnoreCase));

    private void OnPagesInvalidated(string providerId, IReadOnlyList<string> pageIds)
    {
        // A paged provider page is "{page}/{n}"; an empty list means every page of the provider.
        var viewing = _navigation.GetSurfacesViewing(r =>
            r.IsDynamic && r.InstanceId == providerId
            && (pageIds.Count == 0 || pageIds.Any(id => r.PluginPageId == id || r.PluginPageId!.StartsWith(id + "/", StringComparison.Ordinal))));
        foreach (var (deckId, surfaceId, _) in viewing)
            SurfaceViewChanged?.Invoke(deckId, surfaceId);
    }
}
