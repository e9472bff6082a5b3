namespace TelreLia.Core.Decks;

/// <summary>
/// A page as the deck surface serves it: its identifying reference, its authoritative
/// content, and the title to show. Wraps the one DeckPage model rather than duplicating
/// it, so the content contract is not forked between server and client.
/// </summary>
public sealed record DeckSurfaceView(
    DeckPageRef Ref,
    DeckPage Page,
    string Title
);
