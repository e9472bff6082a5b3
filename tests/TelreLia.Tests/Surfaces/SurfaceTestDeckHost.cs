/*
 * Serves one fixed deck with a single page built from the given controls, and records each trigger
 * a surface sends in an unbounded channel. Tests read that channel with a two-second limit. Button
 * and Rotary build the controls. View, page and feedback queries answer from the one page, and the
 * change events are never raised.
 */
using System.Threading.Channels;
using TelreLia.Core.Decks;

namespace TelreLia.Tests.Surfaces;

/// <summary>
/// A deck host serving one deck with one page; every trigger a surface sends is recorded.
/// </summary>
internal sealed class SurfaceTestDeckHost : IDeckSurfaceHost
{
    /// <summary>
    /// Unbounded, so TryWrite in TriggerAsync always succeeds and no trigger is lost.
    /// </summary>
    private readonly Channel<SurfaceTrigger> _triggers = Channel.CreateUnbounded<SurfaceTrigger>();

    public SurfaceTestDeckHost(params DeckControl[] controls)
    {
        Page = new DeckPage { Name = "Main", Controls = controls.ToList() };
        Deck = new ActionDeck { Name = "Show", Pages = { Page } };
    }

    public ActionDeck Deck { get; }
    public DeckPage Page { get; }

    /// <summary>
    /// The value lambda's single _ is an ordinary parameter holding the event name, so a GO
    /// button's down event runs command "cue GO down".
    /// </summary>
    public static DeckControl Button(int row, int col, string label, params string[] events)
        => new()
        {
            Row = row,
            Col = col,
            Style = new DeckStyle { Label = label },
            Events = events.ToDictionary(e => e, _ => new List<DeckAction> { new() { CommandId = $"cue {label} {_}" } }),
        };

    public static DeckControl Rotary(int row, int col, string label)
        => new() { Type = "rotary", Row = row, Col = col, Style = new DeckStyle { Label = label } };

    /// <summary>The next trigger sent, or a failure when none comes within two seconds.</summary>
    public async Task<SurfaceTrigger> NextTriggerAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // ReadAsync throws OperationCanceledException when nothing arrives within two seconds,
        // which fails the test.
        return await _triggers.Reader.ReadAsync(cts.Token);
    }

    /// <summary>The next <paramref name="count"/> triggers; surfaces send each on its own task, so their order is not kept.</summary>
    public async Task<HashSet<SurfaceTrigger>> NextTriggersAsync(int count)
    {
        var set = new HashSet<SurfaceTrigger>();
        // Identical triggers collapse in the set, so it can hold fewer than count items.
        for (var i = 0; i < count; i++) set.Add(await NextTriggerAsync());
        return set;
    }

    /// <summary>Triggers sent so far and not yet read.</summary>
    public List<SurfaceTrigger> DrainTriggers()
    {
        var list = new List<SurfaceTrigger>();
        while (_triggers.Reader.TryRead(out var t)) list.Add(t);
        return list;
    }

    /// <summary>
    /// Any other deck id answers null.
    /// </summary>
    public Task<ActionDeck?> GetDeckAsync(string deckId) => Task.FromResult<ActionDeck?>(deckId == Deck.Id ? Deck : null);

    /// <summary>
    /// Both ids are ignored: every surface sees the one page as a static page.
    /// </summary>
    public Task<DeckSurfaceView> GetViewAsync(string deckId, string surfaceId)
        => Task.FromResult(new DeckSurfaceView(DeckPageRef.Static(Page.Id), Page, Page.Name));

    public Task NavigateToPageAsync(string deckId, string surfaceId, string pageIdOrName) => Task.CompletedTask;

    public Task<string> TriggerAsync(string deckId, string surfaceId, int row, int col, string evt, double? steps = null, CancellationToken ct = default)
    {
        _triggers.Writer.TryWrite(new SurfaceTrigger(deckId, surfaceId, row, col, evt, steps));
        return Task.FromResult<string>(null!);
    }

    /// <summary>
    /// pageId is dropped and the trigger is recorded as if it came through TriggerAsync.
    /// </summary>
    public Task<string> TriggerStaticPageAsync(string deckId, string pageId, string surfaceId, int row, int col, string evt, double? steps = null, CancellationToken ct = default)
        => TriggerAsync(deckId, surfaceId, row, col, evt, steps, ct);

    public DeckStyleOverride GetFeedbackOverride(string deckId, string pageId, int row, int col) => new();

    /// <summary>
    /// Takes rotary controls in row-then-column order, at most encoderCount of them. Each is shown
    /// active at 0.5 with a 50% readout, and a null label becomes empty.
    /// </summary>
    public IReadOnlyList<EncoderLcdPanel> GetEncoderLcdPanels(string deckId, DeckPage page, int encoderCount)
        => page.Controls.Where(c => c.Type == "rotary").OrderBy(c => c.Row).ThenBy(c => c.Col).Take(encoderCount)
            .Select(c => new EncoderLcdPanel(c.Style.Label ?? "", true, 0.5f, null, "50%", "level")).ToList();

#pragma warning disable CS0067 // the fixed deck never changes
    public event Action<string, string>? SurfaceViewChanged;
    public event Action<string, string, int, int, DeckStyleOverride>? FeedbackChanged;
    public event Action<string>? DeckChanged;
#pragma warning restore CS0067
}

/// <summary>
/// A record, so triggers with the same fields are equal, which the Assert.Equal and HashSet
/// comparisons rely on.
/// </summary>
internal sealed record SurfaceTrigger(string DeckId, string SurfaceId, int Row, int Col, string Event, double? Steps);
