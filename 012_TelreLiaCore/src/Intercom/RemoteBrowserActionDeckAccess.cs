/*
 * Works out which action decks a remote browser slot may use, tidies the slot's deck reference
 * lists, and turns an action deck into page and button layouts for a browser that joins.
 * AllowedDeckIds merges the default and optional references by Order, and IsAllowed checks a deck
 * ID against that merged list. Normalize trims, deduplicates and renumbers both lists, then drops
 * any optional reference that repeats a default. ToJoinLayout orders the pages and passes each one
 * to LayoutButtons, which either lists only the real controls or fills every grid cell.
 * FindControl and PageIdOf look up controls within a deck.
 */
using System.Collections.Generic;
using System.Linq;
using TelreLia.Core.Decks;

namespace TelreLia.Core.Intercom;

public static class RemoteBrowserActionDeckAccess
{
    public static IReadOnlyList<string> AllowedDeckIds(RemoteBrowserSlot slot)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        // OrderBy is stable, so when two references share an Order the default one comes first.
        // The first occurrence of an ID is kept. Comparison is ordinal and IDs are not trimmed
        // here, so this matches Normalize's result only after Normalize has run.
        foreach (var d in slot.DefaultActionDecks.Concat(slot.OptionalActionDecks).OrderBy(d => d.Order))
        {
            if (string.IsNullOrWhiteSpace(d.DeckId) || !seen.Add(d.DeckId))
                continue;
            list.Add(d.DeckId);
        }

        return list;
    }

    /// <summary>
    /// Rebuilds the whole merged list on every call.
    /// </summary>
    public static bool IsAllowed(RemoteBrowserSlot slot, string? deckId)
        => !string.IsNullOrWhiteSpace(deckId) && AllowedDeckIds(slot).Contains(deckId, System.StringComparer.Ordinal);

    public static void Normalize(RemoteBrowserSlot slot)
    {
        NormalizeRefs(slot.DefaultActionDecks);
        // The set is built after NormalizeRefs so the default IDs are already trimmed before the
        // trimmed optional IDs are compared against them.
        var defaults = new HashSet<string>(slot.DefaultActionDecks.Select(d => d.DeckId), System.StringComparer.Ordinal);
        NormalizeRefs(slot.OptionalActionDecks);
        slot.OptionalActionDecks.RemoveAll(d => defaults.Contains(d.DeckId));
        // Renumbering after the removal keeps the optional Order values contiguous from 0.
        for (var i = 0; i < slot.OptionalActionDecks.Count; i++)
            slot.OptionalActionDecks[i].Order = i;
    }

    public static RemoteBrowserDeckJoinLayout ToJoinLayout(ActionDeck deck, bool skipBlanks)
    {
        var pages = deck.Pages.OrderBy(p => p.Order).Select(p => new RemoteBrowserDeckJoinPage(
            p.Id,
            string.IsNullOrWhiteSpace(p.Name) ? "Page" : p.Name,
            LayoutButtons(deck, p, skipBlanks))).ToList();
        return new RemoteBrowserDeckJoinLayout(deck.Id, deck.Name, deck.Rows, deck.Cols, skipBlanks, pages);
    }

    public static IReadOnlyList<RemoteBrowserDeckJoinButton> LayoutButtons(ActionDeck deck, DeckPage page, bool skipBlanks)
    {
        // If two controls share a cell, the grid uses only the first one in page order. The
        // skipBlanks branch ignores this map and returns every control.
        var byPos = page.Controls
            .GroupBy(c => (c.Row, c.Col))
            .ToDictionary(g => g.Key, g => g.First());
        if (skipBlanks)
        {
            return page.Controls
                .OrderBy(c => c.Row)
                .ThenBy(c => c.Col)
                .Select(c => MapButton(c, blank: false))
                .ToList();
        }

        // Rows or Cols below 1 are clamped to 1, so a 0x4 deck gives 1x4 = 4 cells. Controls whose
        // Row or Col falls outside this grid are left out.
        var rows = System.Math.Max(1, deck.Rows);
        var cols = System.Math.Max(1, deck.Cols);
        var result = new List<RemoteBrowserDeckJoinButton>(rows * cols);
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                if (byPos.TryGetValue((r, c), out var control))
                    result.Add(MapButton(control, blank: false));
                else
                    result.Add(BlankButton(r, c));
            }
        }

        return result;
    }

    public static DeckControl? FindControl(ActionDeck deck, string? pageId, string? controlId, int? row, int? col)
    {
        // With no pageId, every page is searched in Order. With a pageId, only pages whose Id
        // matches exactly are searched, which may be none and then gives null.
        IEnumerable<DeckPage> pageCandidates = string.IsNullOrWhiteSpace(pageId)
            ? deck.Pages.OrderBy(p => p.Order)
            : deck.Pages.Where(p => string.Equals(p.Id, pageId, System.StringComparison.Ordinal));

        foreach (var p in pageCandidates)
        {
            // Each page is checked by ID first, then by position. A position match on an earlier
            // page beats an ID match on a later one.
            if (!string.IsNullOrWhiteSpace(controlId))
            {
                var byId = p.Controls.FirstOrDefault(c => string.Equals(c.Id, controlId, System.StringComparison.Ordinal));
                if (byId is not null) return byId;
            }

            // The position lookup happens only when both row and col are given.
            if (row is { } r && col is { } c)
            {
                var byPos = p.Controls.FirstOrDefault(ctrl => ctrl.Row == r && ctrl.Col == c);
                if (byPos is not null) return byPos;
            }
        }

        return null;
    }

    public static string? PageIdOf(ActionDeck deck, DeckControl control)
        => deck.Pages.FirstOrDefault(p => p.Controls.Contains(control))?.Id;

    private static void NormalizeRefs(List<RemoteBrowserActionDeckRef> refs)
    {
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        // Whitespace-only IDs are removed. The set stores trimmed IDs, so " a" and "a" count as
        // duplicates and only the first is kept.
        refs.RemoveAll(d => string.IsNullOrWhiteSpace(d.DeckId) || !seen.Add(d.DeckId.Trim()));
        for (var i = 0; i < refs.Count; i++)
        {
            refs[i].DeckId = refs[i].DeckId.Trim();
            refs[i].Order = i;
        }
    }

    private static RemoteBrowserDeckJoinButton MapButton(DeckControl control, bool blank)
    {
        // A control with no style falls back to a default DeckStyle.
        var style = control.Style ?? new DeckStyle();
        return new RemoteBrowserDeckJoinButton(
            control.Id,
            control.Row,
            control.Col,
            string.IsNullOrWhiteSpace(control.Type) ? "button" : control.Type,
            blank,
            new RemoteBrowserDeckJoinStyle(
                style.Label,
                style.BgColor,
                style.TextColor,
                style.FontSize,
                style.Icon,
                style.BackgroundImage,
                style.Badge,
                style.Subtitle,
                style.Warning));
    }

    /// <summary>
    /// Blank IDs encode their cell, so row 1, col 2 becomes "blank-1-2".
    /// </summary>
    private static RemoteBrowserDeckJoinButton BlankButton(int row, int col) => new(
        $"blank-{row}-{col}",
        row,
        col,
        "button",
        true,
        new RemoteBrowserDeckJoinStyle(null, "#27303d", "#eaf1f4", 14, null, null, null, null, false));
}

/// <summary>
/// SkipBlanks repeats the flag, so a reader knows whether each page's Buttons fill the full Rows x
/// Cols grid.
/// </summary>
public sealed record RemoteBrowserDeckJoinLayout(
    string Id,
    string Name,
    int Rows,
    int Cols,
    bool SkipBlanks,
    IReadOnlyList<RemoteBrowserDeckJoinPage> Pages);

public sealed record RemoteBrowserDeckJoinPage(
    string Id,
    string Name,
    IReadOnlyList<RemoteBrowserDeckJoinButton> Buttons);

public sealed record RemoteBrowserDeckJoinButton(
    string Id,
    int Row,
    int Col,
    string Type,
    bool Blank,
    RemoteBrowserDeckJoinStyle Style);
