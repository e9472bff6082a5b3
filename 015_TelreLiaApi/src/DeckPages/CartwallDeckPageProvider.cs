using TelreLia.Core.Audio;
using TelreLia.Core.Decks;

namespace TelreLia.Api.DeckPages;

/// <summary>
/// Deck pages for the cartwall: one page per cartwall page, one key per button; key down
/// triggers the button (<c>audio.cartwall.trigger</c>), key up releases it
/// (<c>audio.cartwall.release</c>).
/// </summary>
public sealed class CartwallDeckPageProvider : IDeckPageProvider
{
    public const string ProviderId = "cartwall";

    private readonly CartwallStore _store;

    public CartwallDeckPageProvider(CartwallStore store)
    {
        _store = store;
        // Every cartwall edit may change any page.
        _store.Changed += () => PagesInvalidated?.Invoke([]);
    }

    public string Id => ProviderId;
    public string Label => "Cartwall";

    /// <summary>Raised with an empty list (all pages) after each cartwall save or delete.</summary>
    public event Action<IReadOnlyList<string>>? PagesInvalidated;

    /// <summary>The cartwall pages in their order; page id = the cartwall page id.</summary>
    public async Task<IReadOnlyList<DeckProviderPage>> ListPagesAsync(CancellationToken ct = default) =>
        (await _store.GetAllAsync())
            .OrderBy(p => p.Order)
            .Select(p => new DeckProviderPage(p.Id.ToString("N"), p.Name, $"{p.Buttons.Count} buttons"))
            .ToList();

    /// <summary>
    /// Renders "{cartwallPageId}" or "{cartwallPageId}/{n}" (n-th screen when the buttons
    /// overflow the grid); rows/cols 0 mean 4 x 8. Null for an unknown page.
    /// </summary>
    public async Task<DeckPage?> RenderPageAsync(string pageId, int rows, int cols, CancellationToken ct = default)
    {
        var (baseId, pageNum) = DeckPagePath.Split(pageId);
        if (!Guid.TryParse(baseId, out var guid)) return null;
        var cartwall = await _store.GetAsync(guid);
        if (cartwall is null) return null;

        var cartwallId = cartwall.Id.ToString("N");
        var entries = cartwall.Buttons
            .OrderBy(b => b.Row).ThenBy(b => b.Column)
            .Select(b =>
            {
                var config = b.Config;
                var args = new Dictionary<string, object?>
                {
                    ["pageId"] = cartwallId,
                    ["row"] = b.Row,
                    ["col"] = b.Column,
                };
                var control = DeckPageBuilder.Button(0, 0, config.Label ?? "",
                    DeckPageBuilder.CommandAction("audio.cartwall.trigger",
                        new Dictionary<string, object?>(args) { ["action"] = "down" }, "Trigger"),
                    config.Color);
                control.Style.Badge = CartwallModeBadges.ForMode(config.TriggerMode);
                control.Events[DeckControlEvents.Up] =
                    [DeckPageBuilder.CommandAction("audio.cartwall.release", args, "Release")];
                return control;
            })
            .ToList();

        var page = DeckPageBuilder.PagedPage(cartwall.Name, ProviderId, cartwallId, pageNum,
            rows > 0 ? rows : 4, cols > 0 ? cols : 8, entries);
        page.Id = DeckPageRef.Dynamic(ProviderId, pageId).Key;
        return page;
    }
}
