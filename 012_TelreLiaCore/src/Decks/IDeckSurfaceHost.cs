/*
 * Declares the per-surface deck host. It reads decks and surface views, navigates pages, and
 * dispatches button or rotary triggers by grid row and column, optionally with a step count. It
 * also returns feedback style overrides and encoder LCD panels, and raises events when a surface
 * view, a cell's feedback or a whole deck changes.
 */
namespace TelreLia.Core.Decks;

/// <summary>
/// Per-surface View persistence + trigger dispatch. Implemented in Web (DeckSurfaceService).
/// </summary>
public interface IDeckSurfaceHost
{
    Task<ActionDeck?> GetDeckAsync(string deckId);
    Task<DeckSurfaceView> GetViewAsync(string deckId, string surfaceId);
    Task NavigateToPageAsync(string deckId, string surfaceId, string pageIdOrName);
    Task<string> TriggerAsync(string deckId, string surfaceId, int row, int col, string evt, double? steps = null, CancellationToken ct = default);
    Task<string> TriggerStaticPageAsync(string deckId, string pageId, string surfaceId, int row, int col, string evt, double? steps = null, CancellationToken ct = default);
    DeckStyleOverride GetFeedbackOverride(string deckId, string pageId, int row, int col);
    IReadOnlyList<EncoderLcdPanel> GetEncoderLcdPanels(string deckId, DeckPage page, int encoderCount);

    event Action<string, string> SurfaceViewChanged;
    event Action<string, string, int, int, DeckStyleOverride> FeedbackChanged;
    event Action<string> DeckChanged;
}
