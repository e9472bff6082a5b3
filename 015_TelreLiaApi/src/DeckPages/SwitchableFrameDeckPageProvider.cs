using TelreLia.Core.Decks;

namespace TelreLia.Api.DeckPages;

/// <summary>
/// Deck pages for switchable frames: one page per frame, one key per source that selects it
/// (<c>frame.{id}.select</c>); the active source's key is lit.
/// </summary>
public sealed class SwitchableFrameDeckPageProvider : IDeckPageProvider
{
    public const string ProviderId = "switchable-frames";
    private const string ActiveColor = "#166534";

    private readonly SwitchableFrameStore _store;

    public SwitchableFrameDeckPageProvider(SwitchableFrameStore store)
    {
        _store = store;
        _store.Changed += frameId => PagesInvalidated?.Invoke([frameId]);
    }

    public string Id => ProviderId;
    public string Label => "Switchable frames";

    /// <summary>Raised with a frame's id after it is saved, selected or deleted.</summary>
    public event Action<IReadOnlyList<string>>? PagesInvalidated;

    /// <summary>One page per frame; page id = frame id.</summary>
    public async Task<IReadOnlyList<DeckProviderPage>> ListPagesAsync(CancellationToken ct = default) =>
        (await _store.GetAllAsync())
            .Select(f => new DeckProviderPage(f.Id, f.Name, $"{f.Sources.Count} sources"))
            .ToList();

    /// <summary>
    /// Renders "{frameId}" or "{frameId}/{n}"; rows/cols 0 mean 4 x 8. Null for an unknown frame.
    /// </summary>
    public async Task<DeckPage?> RenderPageAsync(string pageId, int rows, int cols, CancellationToken ct = default)
    {
        var (frameId, pageNum) = DeckPagePath.Split(pageId);
        var frame = await _store.GetAsync(frameId);
        if (frame is null) return null;

        var commandId = SwitchableFrameCommandCoordinator.SelectCommandId(frame.Id);
        var entries = frame.Sources
            .Select(s => DeckPageBuilder.Button(0, 0, s.Name,
                DeckPageBuilder.CommandAction(commandId, new Dictionary<string, object?> { ["source"] = s.Id }, s.Name),
                s.Id == frame.ActiveSourceId ? ActiveColor : null))
            .ToList();

        var page = DeckPageBuilder.PagedPage(frame.Name, ProviderId, frame.Id, pageNum,
            rows > 0 ? rows : 4, cols > 0 ? cols : 8, entries);
        page.Id = DeckPageRef.Dynamic(ProviderId, pageId).Key;
        return page;
    }
}
