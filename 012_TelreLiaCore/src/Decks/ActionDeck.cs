using TelreLia.Core.Storage;

namespace TelreLia.Core.Decks;

/// <summary>
/// Companion-style run-a-remote action deck. A deck is a pageable grid owned by the server; each
/// control binds press/release (BUTTON_DOWN/UP semantics) to a [TriggerDispatcher] command line plus optional
/// feedbacks describing how the control renders from observed state. [DeckRenderer] expands any [DeckPage] into
/// a flat list of rendered cells + change events; [DeckService] keeps per-surface renders, applies pushes and
/// executes presses.
///
/// Boundary: the deck carries NO
/// vendor or NDI semantics. Everything vendor-specific lives in a plugin's *page renderer* — a derived page with
/// <c>kind = "plugin"</c> that the DECK asks for by provider id (never hardcoded here), receives the deck context,
/// and emits its own generic <c>deck.render</c>/<c>deck.event</c> grids.
/// </summary>
public class ActionDeck : IHasId
{
    /// <summary>
    /// New decks get a fresh 32-hex-digit id ("N" format, no dashes) unless the caller supplies
    /// one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public required string Name { get; set; }
    /// <summary>
    /// Grid defaults to 4 x 8 = 32 cells. DeckPageBuilder.PagedPage takes rows/cols as parameters
    /// instead of reading these.
    /// </summary>
    public int Rows { get; set; } = 4;
    public int Cols { get; set; } = 8;
    public List<DeckPage> Pages { get; set; } = new();
    /// <summary>Manual ordering for the deck management list (lower first; ties → newest first).</summary>
    public int Order { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // -- AI-builder hints. Pure data — do NOT drive rendering, navigation, or actions. -----------
    /// <summary>Whether an AI design pass may touch this whole deck (it may still create/edit OTHER decks).
    /// Boundary: è solo un contratto dati; il server non applica nessun comportamento su questo flag oltre a
    /// esporlo all'agente via MCP.</summary>
    public bool AiEnabled { get; set; } = true;
    /// <summary>Free-form AI design instructions for this deck, e.g. "tre scene in cascata, l'ultimo pulsante fa
    /// il TAKE". Boundary: solo testo, l'agente lo interpreta via MCP, non modifica nessun driver/plugin.</summary>
    public string? AiSkillNotes { get; set; }
}

/// <summary>
/// Pages are ranked by Order, not by list position. Navigation looks them up by Id.
/// </summary>
public class DeckPage
{
    /// <summary>
    /// The lowest Order is the surface default and the start of the page-up/down cycle. OrderBy is
    /// stable, so equal values keep their list order.
    /// </summary>
    public int Order { get; set; }
    /// <summary>Explicit per-page identity ("page/&lt;pageId&gt;") instead of the old positional index; survives
    /// reorders and is what surface navigation targets.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Page";
    public List<DeckControl> Controls { get; set; } = new();
}

public class DeckControl
{
    /// <summary>
    /// Rendering and AI tooling address a control by this id. Row/Col only places it on the grid.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Control type; defaults to "button".</summary>
    public string Type { get; set; } = "button";
    /// <summary>
    /// Zero-based grid position. PagedPage overwrites Row/Col on the entries it lays out.
    /// </summary>
    public int Row { get; set; }
    public int Col { get; set; }
    public DeckStyle Style { get; set; } = new();
    /// <summary>Trigger events "down"/"up" (BUTTON_DOWN/UP), each a list of [DeckAction].</summary>
    public Dictionary<string, List<DeckAction>> Events { get; set; } = new();
    /// <summary>Each [FeedbackRule].Style is applied ON TOP of the base style when its condition holds.</summary>
    public List<FeedbackRule> Feedbacks { get; set; } = new();
    public bool AiEnabled { get; set; } = true;
    /// <summary>Instructions for an AI agent describing this control's pagination, which [DeckAction] events to add,
    /// and its per-state feedbacks (see each source's "examples"). Data only: the bundled MCP tools deck_get /
    /// deck_set / deck_feedback_add / deck_feedback_update read it so an agent can configure the deck without the
    /// UI; nothing executes it.</summary>
    public string? AiSkillNotes { get; set; }
}

public class DeckStyle
{
    public string? Label { get; set; }
    /// <summary>
    /// Button in DeckPageBuilder falls back to the same two colours, so change them together.
    /// </summary>
    public string BgColor { get; set; } = "#27303d";
    public string TextColor { get; set; } = "#eaf1f4";
    public string? Icon { get; set; }
    public string? BackgroundImage { get; set; }
    public string? Badge { get; set; }
    public string? Subtitle { get; set; }
    /// <summary>
    /// DeckPageBuilder.Button defaults to 12, not 14.
    /// </summary>
    public int FontSize { get; set; } = 14;
    public bool Warning { get; set; }
}

/// <summary>One step of a control event. Execution in [DeckService]: "command" = dispatch a [TriggerDispatcher] command line
/// (CommandId + Args), "navigate" = a surface-navigation action (NavigateKind back/drill/pluginPage/forward/home/pageUp/pageDown, TargetPageId when the target is a deck page).</summary>
public class DeckAction
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Optional label, e.g. "FTB / DSK1 / TOGGLE".</summary>
    public string? Name { get; set; }
    /// <summary>
    /// Stays true for every action the builder creates.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>"command" (dispatch <see cref="CommandId"/>/<see cref="Args"/> through ICommandDispatcher) or
    /// "navigate" (mutate the caller's surface state instead of dispatching a command — same engine the buttons
    /// use, so deck code drives navigation too; keeps using CommandAction for everything else).</summary>
    public string Kind { get; set; } = "command";
    /// <summary>Full ICommandDispatcher line in the hardware-bridge vocabulary, e.g.
    /// "router change-input-pst 1 1 12" / "dsk/1 toggle on-air 1" / "ftbsupersource/1 manual position 50 0".
    /// "command" kind only.</summary>
    public string? CommandId { get; set; }
    /// <summary>
    /// Null is allowed; CommandAction passes null when no args are given.
    /// </summary>
    public Dictionary<string, object?>? Args { get; set; }
    /// <summary>Default runtime source-picker target ("Current Preview"/"Current Program"/"Aux Input…"/
    /// "Video Clip Bus"), tagged on button actions whose command carries an input variable that must follow the
    /// active stage at call time. The button display's stage mode overrides it (explicit wins); absent → Preview.</summary>
    public string? Source { get; set; }
    /// <summary>Navigate kind: "back" | "drill" | "pluginPage" | "forward" (deck-page only) | "home" |
    /// "pageUp" | "pageDown". Back/Forward are per-surface recordings; drill/home use the existing DECK-level
    /// root (nav.drill / nav.set-root commands); pluginPage drills into a plugin page's local stack.</summary>
    public string? NavigateKind { get; set; }
    /// <summary>Target deck page id (back always targets the recorded history entry, but pageUp/pageDown/forward
    /// are relative-to-source steps, not recorded).</summary>
    public string? TargetPageId { get; set; }
    /// <summary>pluginPage kind: the provider instance id of the target plugin's page tree ([DeckPagePath]).</summary>
    public string? InstanceId { get; set; }
    /// <summary>pluginPage kind: the target provider-declared page id, e.g. "page/submenus/opacity".</summary>
    public string? PluginPageId { get; set; }
}

/// <summary>Conditional style overlay: applied to the control when Variable satisfies the comparison.</summary>
public class FeedbackRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    /// <summary>Generic source selector: "resourceState" (the legacy
    /// <c>ResourceState:TYPE:ID:Path[:InstanceId]:Variable</c> Runtime Expression form, now only of MCP-added
    /// feedbacks) or "value" (EXACTLY <c>Value == Value</c>, evaluated server-side on the caller's surface).
    /// The Studio field-bound kinds (mixeffect/ftbsupersource/... field state rules) keep driver semantics and
    /// are unchanged.</summary>
    public string SourceKind { get; set; } = "resourceState";
    /// <summary>
    /// The fields from here to Variable make up the "resourceState" address. Only InstanceId is
    /// optional in that form.
    /// </summary>
    public string? ResourceType { get; set; }
    public string? ResourceId { get; set; }
    public string? Path { get; set; }
    public string? InstanceId { get; set; }
    public string? Variable { get; set; }
    /// <summary>"eq" | "truthy", over the observed variable value as text.</summary>
    public string Operator { get; set; } = "truthy";
    /// <summary>
    /// Operand for "eq" and for the "value" source kind. The doc comment says "truthy" ignores it.
    /// </summary>
    public string? Value { get; set; }
    public DeckStyleOverride Style { get; set; } = new();
}

/// <summary>
/// Every field is nullable, so a rule overrides only what it sets and leaves the rest of the base
/// style in place.
/// </summary>
public class DeckStyleOverride
{
    public string? Label { get; set; }
    public string? BgColor { get; set; }
    public string? TextColor { get; set; }
    /// <summary>Replaces the base [DeckStyle].BackgroundImage while the rule matches.</summary>
    public string? BackgroundImage { get; set; }
    public string? Badge { get; set; }
    public string? Subtitle { get; set; }
    /// <summary>
    /// Nullable so a rule can force Warning off (false), not only on.
    /// </summary>
    public bool? Warning { get; set; }
}
