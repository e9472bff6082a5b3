/*
 * Tests deck navigation, paged page building and deck storage. DeckNavigationService keeps a
 * current page and a back pile for each deck and surface name. DeckPageBuilder.PagedPage lays out
 * one page of a long entry list around its Back, Prev and Next keys. DeckStore saves decks to a
 * LiteDB show database and raises Changed with the deck id.
 */
using TelreLia.Core.Decks;
using TelreLia.Core.Storage;

namespace TelreLia.Tests.Core;

public class CoreDeckTests
{
    /// <summary>
    /// Three static pages with Order 0 to 2; relative paging follows this order.
    /// </summary>
    private static ActionDeck Deck() => new()
    {
        Name = "Stage",
        Pages = { new DeckPage { Id = "p1", Order = 0 }, new DeckPage { Id = "p2", Order = 1 }, new DeckPage { Id = "p3", Order = 2 } },
    };

    [Fact]
    public void Each_surface_keeps_its_own_page_and_back_history()
    {
        var nav = new DeckNavigationService();
        var deck = Deck();

        nav.Navigate(deck, "streamdeck", DeckPageRef.Static("p3"));
        nav.Navigate(deck, "streamdeck", DeckPageRef.Dynamic("plugin-1", "mixer/1"));
        // A surface that has never navigated starts on the first page.
        Assert.Equal("p1", nav.GetCurrent(deck, "web").PageId);

        // Paging from a dynamic page returns to the static page it was entered from, recording no history.
        Assert.True(nav.NavigateRelative(deck, "streamdeck", +1));
        Assert.Equal("p3", nav.GetCurrent(deck, "streamdeck").PageId);
        // Paging +1 from the last page, p3, wraps around to p1.
        Assert.True(nav.NavigateRelative(deck, "streamdeck", +1));
        Assert.Equal("p1", nav.GetCurrent(deck, "streamdeck").PageId);

        Assert.True(nav.NavigateBack(deck, "streamdeck"));
        Assert.Equal("p3", nav.GetCurrent(deck, "streamdeck").PageId);
        deck.Pages.RemoveAll(p => p.Id == "p1");
        // The only page left on the pile was deleted, so Back has nowhere to go.
        Assert.False(nav.NavigateBack(deck, "streamdeck"));
        // The web surface has no history, so Back fails.
        Assert.False(nav.NavigateBack(deck, "web"));
    }

    [Fact]
    public void Paged_pages_reserve_back_and_nav_keys_and_spread_entries()
    {
        // Twenty entries; their button action does not matter to the layout.
        var entries = Enumerable.Range(0, 20).Select(i => DeckPageBuilder.Button(0, 0, $"E{i}", DeckPageBuilder.BackAction())).ToList();
        // Page number 2 is counted from 1, so page 1 would show E0 to E6.
        var page2 = DeckPageBuilder.PagedPage("List", "prov", "page/list", 2, rows: 2, cols: 5, entries);

        // Back takes the first cell, and Prev and Next take the last two cells of row 0 in a
        // 5-column grid.
        Assert.Contains(page2.Controls, c => c.Style.Label == "< Back" && (c.Row, c.Col) == (0, 0));
        Assert.Contains(page2.Controls, c => c.Style.Label == "< Prev" && (c.Row, c.Col) == (0, 3));
        Assert.Contains(page2.Controls, c => c.Style.Label == "Next >" && (c.Row, c.Col) == (0, 4));
        // 10 cells less back and two nav keys leave 7 per page: page 2 shows E7 to E13.
        var shown = page2.Controls.Where(c => c.Style.Label!.StartsWith('E')).Select(c => c.Style.Label).ToList();
        Assert.Equal(Enumerable.Range(7, 7).Select(i => $"E{i}"), shown);
        // No two entries share a cell.
        Assert.Equal(shown.Count, page2.Controls.Where(c => c.Style.Label!.StartsWith('E')).Select(c => (c.Row, c.Col)).Distinct().Count());
    }

    [Fact]
    public async Task Deck_store_saves_to_the_show_database_and_reports_changes()
    {
        // Each run gets its own temporary folder, deleted in finally even if an assertion fails.
        var dir = Directory.CreateTempSubdirectory("telrelia-deck-").FullName;
        try
        {
            using var repo = new LiteDbRepository<ActionDeck>(new ShowDataDirectory(dir));
            var store = new DeckStore(repo);
            var changed = new List<string>();
            store.Changed += changed.Add;

            var deck = await store.SaveAsync(Deck());
            Assert.Equal(3, (await store.GetAsync(deck.Id))!.Pages.Count);
            Assert.True(await store.DeleteAsync(deck.Id));
            Assert.False(await store.DeleteAsync(deck.Id));
            // Changed fired for the save and for the first delete only; the second delete, which
            // found nothing, raised nothing.
            Assert.Equal(new[] { deck.Id, deck.Id }, changed);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
