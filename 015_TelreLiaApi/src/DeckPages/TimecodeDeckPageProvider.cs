using TelreLia.Core.Decks;
using TelreLia.Core.Timecode;

namespace TelreLia.Api.DeckPages;

/// <summary>
/// Deck pages for timecode: one page per slot with Start, Pause and Stop keys and a key per
/// preset, each running the slot's <c>timecode.*</c> command.
/// </summary>
public sealed class TimecodeDeckPageProvider : IDeckPageProvider
{
    public const string ProviderId = "timecode";

    private readonly TimecodeSlotManager _slots;

    public TimecodeDeckPageProvider(TimecodeSlotManager slots)
    {
        _slots = slots;
        _slots.SlotUpdated += (_, slot) => PagesInvalidated?.Invoke([slot.Id]);
        _slots.SlotDeleted += (_, slotId) => PagesInvalidated?.Invoke([slotId]);
    }

    public string Id => ProviderId;
    public string Label => "Timecode";

    /// <summary>Raised with a slot's id when the slot is updated or deleted.</summary>
    public event Action<IReadOnlyList<string>>? PagesInvalidated;

    /// <summary>One page per slot in slot-number order; page id = slot id.</summary>
    public Task<IReadOnlyList<DeckProviderPage>> ListPagesAsync(CancellationToken ct = default)
    {
        IReadOnlyList<DeckProviderPage> pages = _slots.Slots
            .Select(s => new DeckProviderPage(s.Id, s.Name, $"Slot {s.SlotNumber}"))
            .ToList();
        return Task.FromResult(pages);
    }

    /// <summary>
    /// Renders "{slotId}" or "{slotId}/{n}"; rows/cols 0 mean 4 x 8. Null for an unknown slot.
    /// </summary>
    public Task<DeckPage?> RenderPageAsync(string pageId, int rows, int cols, CancellationToken ct = default)
    {
        var (slotId, pageNum) = DeckPagePath.Split(pageId);
        var slot = _slots.GetSlot(slotId);
        if (slot is null) return Task.FromResult<DeckPage?>(null);

        var entries = new List<DeckControl>
        {
            Transport(slot, "start", "Start", "#166534"),
            Transport(slot, "pause", "Pause", "#854d0e"),
            Transport(slot, "stop", "Stop", "#7f1d1d"),
        };
        foreach (var preset in slot.Presets)
        {
            entries.Add(DeckPageBuilder.Button(0, 0, preset.Name,
                DeckPageBuilder.CommandAction("timecode.preset",
                    new Dictionary<string, object?> { ["slot"] = slot.Id, ["preset"] = preset.Id }, preset.Name)));
        }

        var page = DeckPageBuilder.PagedPage(slot.Name, ProviderId, slot.Id, pageNum,
            rows > 0 ? rows : 4, cols > 0 ? cols : 8, entries);
        page.Id = DeckPageRef.Dynamic(ProviderId, pageId).Key;
        return Task.FromResult<DeckPage?>(page);
    }

    private static DeckControl Transport(TimecodeSlot slot, string action, string label, string color) =>
        DeckPageBuilder.Button(0, 0, label,
            DeckPageBuilder.CommandAction($"timecode.{action}",
                new Dictionary<string, object?> { ["slot"] = slot.Id }, label),
            color);
}
