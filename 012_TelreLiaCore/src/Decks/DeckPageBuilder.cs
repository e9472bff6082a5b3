namespace TelreLia.Core.Decks;

/// <summary>
/// The paging toolkit every plugin page renderer shares. Fixed control
/// templates — a programmer picks from these instead of hand-rolling pagination: a drill-down submenu is
/// <see cref="PagedPage"/> + <see cref="DrillAction"/>/<see cref="BackAction"/>, the canonical widget layout. The template never executes
/// anything; the core service interprets the emitted actions.
/// </summary>
public static class DeckPageBuilder
{
    /// <summary>Shared panel color for the canonical back/nav cells.</summary>
    public const string ChromeBg = "#333a45";

    /// <summary>Back: pop the surface's history (returns to the page it drilled in from).</summary>
    public static DeckAction BackAction(string? name = null) =>
        new() { Kind = "navigate", NavigateKind = "back", Name = name ?? "Back" };

    /// <summary>Drill into a plugin page of the SAME instance (records history so Back returns here).</summary>
    public static DeckAction DrillAction(string providerId, string pageId, string? name = null) =>
        new() { Kind = "navigate", NavigateKind = "pluginPage", InstanceId = providerId, PluginPageId = pageId, Name = name };

    /// <summary>Run a command line through the host dispatcher.</summary>
    public static DeckAction CommandAction(string commandId, Dictionary<string, object?>? args = null,
        string? name = null) =>
        new() { Kind = "command", CommandId = commandId, Args = args, Name = name };

    /// <summary>
    /// Binds only the "down" event.
    /// </summary>
    public static DeckControl Button(int row, int col, string label, DeckAction onDown,
        string? bgColor = null, string? textColor = null, int? fontSize = null) => new()
    {
        Row = row,
        Col = col,
        Style = new DeckStyle { Label = label, BgColor = bgColor ?? "#27303d", TextColor = textColor ?? "#eaf1f4", FontSize = fontSize ?? 12 },
        Events = new Dictionary<string, List<DeckAction>> { ["down"] = [onDown] }
    };

    /// <summary>The canonical back/root exit button: row 0 col 0, shared style + Back on KeyDown.</summary>
    public static DeckControl BackKey() => Button(0, 0, "< Back", BackAction(), ChromeBg);

    /// <summary>Render page <paramref name="pageNum"/> (1-based, clamped) of <paramref name="entries"/>: the back key
    /// at (0,0), then the bespoke <paramref name="fixed"/> controls at their own Row/Col (they reserve cells first),
    /// then each entry is assigned its Row/Col from the row-major free-cell sequence. When <paramref name="entries"/>
    /// overflow, the last two cells of row 0 are reserved for nav (Prev, Next), each drilling to
    /// "{pageBase}/{page}"; <paramref name="pageBase"/> is the plugin's page path WITHOUT the trailing page
    /// number — e.g. "page/submenus/opacity"; the number is appended.</summary>
    public static DeckPage PagedPage(string title, string providerId, string pageBase, int pageNum,
        int rows, int cols, IReadOnlyList<DeckControl> entries, IReadOnlyList<DeckControl>? @fixed = null)
    {
        var page = new DeckPage { Name = title };
        // (0,0) is reserved up front for the back key.
        var used = new HashSet<(int, int)> { (0, 0) };
        page.Controls.Add(BackKey());
        // Minus one for the back key. A 4 x 8 grid gives 31.
        var capacity = rows * cols - 1;
        foreach (var c in @fixed ?? [])
            if (used.Add((c.Row, c.Col))) { page.Controls.Add(c); capacity--; }
        // Nav cells need at least 3 columns so they never land on (0,0). They also need both cells
        // free, otherwise no nav is added.
        var overflow = entries.Count > capacity && cols >= 3
                       && used.Add((0, cols - 2)) && used.Add((0, cols - 1));
        if (overflow) capacity -= 2;
        // For example, 4 x 8 with 70 entries gives capacity 31, then 29 with nav, so ceil(70 / 29)
        // = 3 pages. Page 3 starts at index 58 and holds 12 entries. Max(1, ...) guards a zero or
        // negative capacity.
        var numPages = Math.Max(1, (int)Math.Ceiling(entries.Count / (double)Math.Max(1, capacity)));
        // An out-of-range page number shows the nearest valid page instead of an empty one.
        pageNum = Math.Clamp(pageNum, 1, numPages);
        var startIdx = (pageNum - 1) * capacity;
        for (var r = 0; r < rows && startIdx < entries.Count; r++)
            for (var c = 0; c < cols && startIdx < entries.Count; c++)
                if (!used.Contains((r, c)))
                {
                    // Mutates the caller's control objects. Their Row/Col keep the last layout.
                    var e = entries[startIdx++];
                    e.Row = r; e.Col = c;
                    page.Controls.Add(e);
                }
        // Nav cells: Prev/Next drill to the neighbouring page of the same plugin page path.
        if (overflow)
        {
            // Prev is omitted on page 1 and Next on the last page. Both cells stay reserved and
            // empty.
            if (pageNum > 1) page.Controls.Add(Button(0, cols - 2, "< Prev", DrillAction(providerId, $"{pageBase}/{pageNum - 1}"), ChromeBg));
            if (pageNum < numPages) page.Controls.Add(Button(0, cols - 1, "Next >", DrillAction(providerId, $"{pageBase}/{pageNum + 1}"), ChromeBg));
        }
        return page;
    }
}
