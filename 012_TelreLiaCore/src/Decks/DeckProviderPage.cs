namespace TelreLia.Core.Decks;

/// <summary>
/// A page offered by a provider: the discoverable unit of the deck surface.
/// </summary>
public sealed record DeckProviderPage(
    string Id,
    string Label,
    string? Description = null
)
{
}
