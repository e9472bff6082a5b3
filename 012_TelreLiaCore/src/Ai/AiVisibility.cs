using TelreLia.Core.Commands;
using TelreLia.Core.Decks;
using TelreLia.Core.Modules;

namespace TelreLia.Core.Ai;

/// <summary>
/// Central AI visibility / invoke rules (server enforcement).
/// <para>Callers that are <b>not</b> an agent context bypass the AI switches.</para>
/// </summary>
public static class AiVisibility
{
    public const string AgentSurface = "ai";

    /// <summary>True when the request/RPC carried <c>surface: "ai"</c> or an explicit tool policy.</summary>
    public static bool IsAgent(ShowContext? ctx) =>
        ctx != null
        && (string.Equals(ctx.Surface, AgentSurface, StringComparison.OrdinalIgnoreCase)
            || ctx.ToolPolicy != null);

    /// <summary>True when a tool policy is present.</summary>
    public static bool IsAgentRun(object? toolPolicy) => toolPolicy != null;

    /// <summary>
    /// Listing ignores Enabled, so a disabled script can be listed but not run.
    /// </summary>
    public static bool ScriptListedForAgent(ScriptDefinition s) => s.AiEnabled && !s.IsDeleted;

    /// <summary>Agent may only execute enabled + AI-visible scripts.</summary>
    public static bool ScriptRunnableByAgent(ScriptDefinition s) =>
        s.AiEnabled && s.Enabled && !s.IsDeleted;

    public static string ScriptHiddenMessage(string name) =>
        $"Script '{name}' is not available to assistants (AI disabled)";

    public static string ScriptRunDisabledMessage(string name) =>
        $"Script '{name}' is disabled";

    /// <summary>
    /// Gate for <c>script.run</c>. Non-agent callers need the script enabled;
    /// agent callers always need AI-visible <b>and</b> enabled.
    /// </summary>
    public static string? DenyScriptRun(ShowContext? ctx, ScriptDefinition script)
    {
        if (!IsAgent(ctx))
        {
            // Non-agent callers ignore AiEnabled.
            return script.Enabled ? null : ScriptRunDisabledMessage(script.Name);
        }

        // Checked before Enabled, so a script that is both hidden and disabled reports the hidden
        // message.
        if (!script.AiEnabled) return ScriptHiddenMessage(script.Name);
        if (!script.Enabled) return ScriptRunDisabledMessage(script.Name);
        return null;
    }

    public static string DeckHiddenMessage(string name) =>
        $"Deck '{name}' is not available to assistants (AI disabled)";

    public static string ButtonHiddenMessage(string label, int row, int col) =>
        $"Button '{(string.IsNullOrWhiteSpace(label) ? $"{row},{col}" : label)}' is not available to assistants (AI disabled)";

    /// <summary>
    /// Gate for deck triggers. Rules only apply when <see cref="IsAgent"/> is true;
    /// other callers may trigger AI-disabled decks or buttons.
    /// </summary>
    public static string? DenyDeckTrigger(ShowContext? ctx, ActionDeck deck, DeckControl? control, int row, int col)
    {
        if (!IsAgent(ctx)) return null;
        if (!deck.AiEnabled) return DeckHiddenMessage(deck.Name);
        // A null control passes, so only the deck switch applies.
        if (control is { AiEnabled: false }) return ButtonHiddenMessage(control.Style.Label, row, col);
        return null;
    }
}
