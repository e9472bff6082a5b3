using Microsoft.Extensions.Logging;
using TelreLia.Core.Commands;
using TelreLia.Core.Decks;

namespace TelreLia.Api;

/// <summary>
/// Runs the actions a deck control binds to an event: commands go through the command bus as the
/// system, navigate actions move the surface that pressed the control.
/// </summary>
public sealed class DeckTriggerService
{
    private readonly ICommandBus _bus;
    private readonly DeckNavigationService _navigation;
    private readonly ILogger<DeckTriggerService> _logger;

    public DeckTriggerService(ICommandBus bus, DeckNavigationService navigation, ILogger<DeckTriggerService> logger)
    {
        _bus = bus;
        _navigation = navigation;
        _logger = logger;
    }

    /// <summary>
    /// Runs the enabled actions of <paramref name="evt"/> on the control at
    /// (<paramref name="row"/>, <paramref name="col"/>) of <paramref name="page"/>, in order, and
    /// stops at the first that fails. <paramref name="steps"/> (rotary detents) is added to each
    /// command's args as <c>steps</c>. Returns null when all ran (or the control binds nothing to
    /// the event), else the error.
    /// </summary>
    public async Task<string?> TriggerAsync(ActionDeck deck, DeckPage page, string surfaceId, int row, int col,
        string evt, double? steps = null, CancellationToken ct = default)
    {
        // Encoder events go to a rotary control, key events to a button, when both share the cell.
        var type = evt is DeckControlEvents.RotateCw or DeckControlEvents.RotateCcw or DeckControlEvents.Press
            ? DeckControlTypes.Rotary
            : DeckControlTypes.Button;
        var control = page.Controls.FirstOrDefault(c => c.Row == row && c.Col == col && c.Type == type)
                      ?? page.Controls.FirstOrDefault(c => c.Row == row && c.Col == col);
        if (control is null)
            return $"No control at ({row},{col}) on page '{page.Name}'";
        if (!control.Events.TryGetValue(evt, out var actions))
            return null;

        foreach (var action in actions.Where(a => a.Enabled).ToList())
        {
            var error = action.Kind switch
            {
                DeckActionKinds.Command => await RunCommandAsync(action, steps, ct),
                DeckActionKinds.Navigate => Navigate(deck, surfaceId, action),
                _ => $"Unknown action kind '{action.Kind}'",
            };
            if (error is not null)
            {
                _logger.LogWarning("Deck {Deck} ({Row},{Col}) {Event}: {Error}", deck.Name, row, col, evt, error);
                return error;
            }
        }
        return null;
    }

    private async Task<string?> RunCommandAsync(DeckAction action, double? steps, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(action.CommandId))
            return "Command action has no command id";
        var args = action.Args is null
            ? new Dictionary<string, object?>()
            : new Dictionary<string, object?>(action.Args);
        if (steps is not null)
            args["steps"] = steps.Value;
        var result = await _bus.ExecuteAsync(action.CommandId, args, ShowContext.System, ct);
        return result.Success ? null : result.Error ?? $"Command '{action.CommandId}' failed";
    }

    private string? Navigate(ActionDeck deck, string surfaceId, DeckAction action)
    {
        switch (action.NavigateKind)
        {
            case DeckNavigateKinds.Page:
                if (!deck.Pages.Any(p => p.Id == action.TargetPageId))
                    return $"Page '{action.TargetPageId}' not found in deck '{deck.Name}'";
                _navigation.Navigate(deck, surfaceId, DeckPageRef.Static(action.TargetPageId!));
                return null;
            case DeckNavigateKinds.Next:
                _navigation.NavigateRelative(deck, surfaceId, 1);
                return null;
            case DeckNavigateKinds.Prev:
                _navigation.NavigateRelative(deck, surfaceId, -1);
                return null;
            case DeckNavigateKinds.Back:
                _navigation.NavigateBack(deck, surfaceId);
                return null;
            case DeckNavigateKinds.PluginPage:
                if (string.IsNullOrEmpty(action.InstanceId) || string.IsNullOrEmpty(action.PluginPageId))
                    return "Plugin page action needs an instance id and a page id";
                _navigation.Navigate(deck, surfaceId, DeckPageRef.Dynamic(action.InstanceId, action.PluginPageId));
                return null;
            default:
                return $"Unknown navigate kind '{action.NavigateKind}'";
        }
    }
}
