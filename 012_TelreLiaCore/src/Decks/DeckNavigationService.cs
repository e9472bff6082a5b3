using System.Collections.Concurrent;

namespace TelreLia.Core.Decks;

/// <summary>
/// Minimal per-surface deck navigation. A DECK SURFACE is whatever caller renders/navigates a deck — the
/// web deck tab ("web"), a hardware/focused deck, an MCP caller's viewport — external identity the core does not
/// interpret. Each (deck, surface) pair gets its own current page + history (a real Back pile), established
/// lazily on first touch at the deck's lowest-order page.
///
/// Per-surface state is SERVER-held and survives deck deletion — a stale ref onto a dangling pluginPage path
/// self-heals on read (back to the default page): nothing crashes, the surface just resets. Entries are pruned
/// after 12h of inactivity so MCP surface ids can't grow the dictionary unbounded (a pruned surface resets too).
/// </summary>
public class DeckNavigationService
{
    /// <summary>Action-target surface id meaning "every surface currently viewing the deck" (hardware + web
    /// together) — used by a drill button's force-sync so its sibling keypad buttons follow without a needless
    /// root switch. Distinct from push routing in <see cref="DeckService"/>, where "*" means one render's surfaces.</summary>
    public const string AllSurfaces = "*";

    /// <summary>
    /// Bounds each surface's back pile. The oldest entry is dropped first.
    /// </summary>
    private const int MaxHistoryDepth = 64;
    /// <summary>
    /// Expiry is checked only from Navigate. Reads, Back and NavigateAll neither prune nor add new
    /// state.
    /// </summary>
    private static readonly TimeSpan StateTtl = TimeSpan.FromHours(12);

    private sealed class NavState
    {
        /// <summary>
        /// Placeholder with an empty Key. Navigate's GetOrAdd replaces it with the deck's default
        /// page.
        /// </summary>
        public DeckPageRef Current = new();
        public readonly List<DeckPageRef> History = new();
        public DateTime TouchedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// One entry per (deck, surface) pair. The dictionary handles add/remove, and each NavState is
    /// locked for history edits.
    /// </summary>
    private readonly ConcurrentDictionary<(string deckId, string surface), NavState> _states = new();

    /// <summary>Fires (deckId, surfaceId, newPageRef) after every navigation, on the caller's thread.</summary>
    public event Action<string, string, DeckPageRef>? Navigated;

    /// <summary>The surface's current page, falling back to the deck's lowest-order page.</summary>
    public DeckPageRef GetCurrent(ActionDeck deck, string surfaceId)
    {
        // Lookup only. An untouched surface gets the default without any state being created.
        if (_states.TryGetValue((deck.Id, surfaceId), out var st))
        {
            st.TouchedAt = DateTime.UtcNow;
            var cur = st.Current;
            // A static ref must still exist (a deleted page self-heals); dynamic refs are trusted — a stale one
            // self-heals lazily when its render comes up dangling.
            if (cur.IsDynamic
                || (cur.PageId is not null && deck.Pages.Any(p => p.Id == cur.PageId))) return cur;
        }
        return DefaultRef(deck);
    }

    /// <summary>The lowest-order static page ref — the lazy per-surface default and drill/home target.</summary>
    public static DeckPageRef DefaultRef(ActionDeck deck) =>
        DeckPageRef.Static(deck.Pages.OrderBy(p => p.Order).FirstOrDefault()?.Id ?? "");

    /// <summary>
    /// The "navigate" action. When <paramref name="recordHistory"/> is true (back, child drill, project jump,
    /// and the sibling branching <see cref="DeckService.SwitchPageRoot"/> root switch) the previous ref is pushed onto
    /// this surface's history (so "back" returns here); page-up/page-down pass false so no history grows.
    /// </summary>
    public void Navigate(ActionDeck deck, string surfaceId, DeckPageRef target, bool recordHistory = true)
    {
        // A new state starts at the default page, so the first recorded navigation makes that page
        // the Back target.
        var state = _states.GetOrAdd((deck.Id, surfaceId), _ => new NavState { Current = DefaultRef(deck) });
        lock (state)
        {
            // Skips pushing a duplicate of the target and skips an empty key (a deck with no
            // pages), so Back never lands on either.
            if (recordHistory && state.Current.Key != target.Key && !string.IsNullOrEmpty(state.Current.Key))
            {
                state.History.Add(state.Current);
                if (state.History.Count > MaxHistoryDepth) state.History.RemoveAt(0);
            }
            state.Current = target;
            state.TouchedAt = DateTime.UtcNow;
        }
        // Runs outside the state lock, so a concurrent call may remove entries while another
        // surface updates.
        PruneStale();
        // Raised outside the lock, so handlers can call back into this service without
        // deadlocking.
        Navigated?.Invoke(deck.Id, surfaceId, target);
    }

    /// <summary>Back: pop entries until one targets a page that still exists (stale dynamic drills are skipped);
    /// false when the pile is exhausted.</summary>
    public bool NavigateBack(ActionDeck deck, string surfaceId)
    {
        // No state means nothing was ever recorded, so there is nothing to go back to.
        if (!_states.TryGetValue((deck.Id, surfaceId), out var state)) return false;
        DeckPageRef target;
        lock (state)
        {
            // Discards entries for deleted static pages. If every entry is stale, the pile ends up
            // empty, Current is unchanged and the result is false.
            do
            {
                if (state.History.Count == 0) return false;
                target = state.History[^1];
                state.History.RemoveAt(state.History.Count - 1);
            }
            while (!target.IsDynamic
                   && !deck.Pages.Any(p => p.Id == target.PageId));
            // The page being left is not pushed anywhere, so repeated Back only walks further down
            // the pile.
            state.Current = target;
            state.TouchedAt = DateTime.UtcNow;
        }
        Navigated?.Invoke(deck.Id, surfaceId, target);
        return true;
    }

    /// <summary>Page-up (+1) / page-down (-1): step from the current static page through the lowest-order-first
    /// page order, wrapping. From a dynamic page the target is the last static entry in the history pile, falling
    /// back to the lowest-order page. Does NOT record history (the source page stays the back target, the pile
    /// stays clean).</summary>
    public bool NavigateRelative(ActionDeck deck, string surfaceId, int delta)
    {
        var ordered = deck.Pages.OrderBy(p => p.Order).ToList();
        // A deck with no pages has nowhere to step. No state is created.
        if (ordered.Count == 0) return false;
        var current = GetCurrent(deck, surfaceId);
        DeckPageRef target;
        if (current.IsDynamic)
        {
            // From a plugin page the current id is not a deck page: anchor on the last static deck page in the
            // history pile (the page you entered the drill from); fall back to the lowest-order page.
            target = LastStaticFromHistory(deck, surfaceId)
                     ?? DefaultRef(deck);
        }
        else
        {
            var idx = ordered.FindIndex(p => p.Id == current.PageId);
            if (idx < 0) idx = 0; // stale full-state pagination ("tricaster/…"): fall back to the default page
            var n = ordered.Count;
            // C# % keeps the sign of the dividend, hence the + n. For example, n = 3, idx = 0,
            // delta = -1 gives ((-1 % 3) + 3) % 3 = 2, wrapping to the last page.
            var next = ((idx + delta) % n + n) % n;
            target = DeckPageRef.Static(ordered[next].Id);
        }
        // Not recorded, so Back after paging returns to the page before the paging began.
        Navigate(deck, surfaceId, target, recordHistory: false);
        return true;
    }

    /// <summary>The most recent STATIC (deck page) entry in this surface's back pile that still exists —
    /// the deck page a plugin drill/submenu came from. Page up/down anchor for dynamic pages.</summary>
    private DeckPageRef? LastStaticFromHistory(ActionDeck deck, string surfaceId)
    {
        if (!_states.TryGetValue((deck.Id, surfaceId), out var state)) return null;
        lock (state)
        {
            for (var i = state.History.Count - 1; i >= 0; i--)
            {
                var entry = state.History[i];
                if (!entry.IsDynamic && deck.Pages.Any(p => p.Id == entry.PageId)) return entry;
            }
        }
        return null;
    }

    /// <summary>Set EVERY surface of a deck that holds state (hardware/web/MCP) to the same page, pushing each
    /// one's previous page onto its back pile. Drill/↑/↓ widget buttons use it (with <see cref="AllSurfaces"/>, see <c>ExecuteAsync</c>)
    /// so the whole deck follows into a drill instead of only the pressed surface — including a surface already on
    /// the target root, which the per-surface executor's same-root force-sync skips.</summary>
    public void NavigateAll(ActionDeck deck, DeckPageRef target)
    {
        // Only surfaces that already hold state are moved. A surface never touched still reads the
        // default page.
        foreach (var ((deckId, _), state) in _states)
        {
            if (deckId != deck.Id) continue;
            lock (state)
            {
                if (state.Current.Key != target.Key && !string.IsNullOrEmpty(state.Current.Key))
                {
                    state.History.Add(state.Current);
                    if (state.History.Count > MaxHistoryDepth) state.History.RemoveAt(0);
                }
                state.Current = target;
                state.TouchedAt = DateTime.UtcNow;
            }
        }
        // Fires once with "*" rather than once per surface, so listeners must resolve the surfaces
        // themselves.
        Navigated?.Invoke(deck.Id, AllSurfaces, target);
    }

    /// <summary>Snapshot of every surface currently holding state for this deck (WebGUI Deck tab discovery list).</summary>
    public IReadOnlyList<(string SurfaceId, DeckPageRef Current)> GetSurfaces(string deckId) =>
        _states.Where(kv => kv.Key.deckId == deckId).Select(kv => (kv.Key.surface, kv.Value.Current)).ToList();

    /// <summary>The (deckId, surfaceId) pairs whose CURRENT page satisfies <paramref name="predicate"/>
    /// — drill/press force-sync retargets every surface viewing the SAME plugin page instance AND root
    /// (<see cref="DeckService.TargetSurfaces"/>), not only the pressed one, so sibling widget buttons stay reachable.</summary>
    public IReadOnlyList<(string DeckId, string SurfaceId, DeckPageRef Current)> GetSurfacesViewing(
        Func<DeckPageRef, bool> predicate) =>
        _states.Where(kv => predicate(kv.Value.Current))
            .Select(kv => (kv.Key.deckId, kv.Key.surface, kv.Value.Current)).ToList();

    /// <summary>Drop all per-surface state for a deleted deck (optional — stale refs self-heal on read).</summary>
    public void ForgetDeck(string deckId)
    {
        // Keys are copied first so removal does not run during the Where enumeration.
        foreach (var key in _states.Keys.Where(k => k.deckId == deckId).ToList())
            _states.TryRemove(key, out _);
    }

    private void PruneStale()
    {
        var cutoff = DateTime.UtcNow - StateTtl;
        foreach (var kv in _states)
            if (kv.Value.TouchedAt < cutoff) _states.TryRemove(kv.Key, out _);
    }
}
