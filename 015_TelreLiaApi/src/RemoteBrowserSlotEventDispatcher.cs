/*
 * Runs deck-button presses and scripts in response to remote-browser slot events. ExecuteAsync
 * keeps the stopping token and subscribes to the monitor for as long as the host runs. Each event
 * is handed to DispatchAsync without being awaited. DispatchAsync first cancels pending inverse
 * waits, then loads the slot and starts one independent FireAsync per matching binding. That
 * binding's delay wait, and the deck or script call after it, all share the stopping token.
 * Failures of any step end up as warnings in the log, never as exceptions to the monitor.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Api.Endpoints;
using TelreLia.Core.Commands;
using TelreLia.Core.Decks;
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;

namespace TelreLia.Api;

/// <summary>
/// Fires the event bindings of remote-browser slots: when the slot event monitor raises an event,
/// every binding of that slot for the event waits its delay (a newer press or the inverse
/// transition cancels the wait) and then presses its deck button or runs its script.
/// </summary>
public sealed class RemoteBrowserSlotEventDispatcher : BackgroundService
{
    private readonly RemoteBrowserSlotEventMonitor _monitor;
    private readonly RemoteBrowserSlotService _slots;
    private readonly DeckStore _decks;
    private readonly DeckTriggerService _deckTriggers;
    private readonly ScriptStore _scripts;
    private readonly ScriptTriggerService _scriptTriggers;
    private readonly ILogger<RemoteBrowserSlotEventDispatcher> _logger;
    private readonly RemoteBrowserSlotEventDelayer _delayer = new();
    /// <summary>
    /// Holds the default token until ExecuteAsync runs; the default can never be cancelled.
    /// </summary>
    private CancellationToken _stopping;

    public RemoteBrowserSlotEventDispatcher(
        RemoteBrowserSlotEventMonitor monitor,
        RemoteBrowserSlotService slots,
        DeckStore decks,
        DeckTriggerService deckTriggers,
        ScriptStore scripts,
        ScriptTriggerService scriptTriggers,
        ILogger<RemoteBrowserSlotEventDispatcher> logger)
    {
        _monitor = monitor;
        _slots = slots;
        _decks = decks;
        _deckTriggers = deckTriggers;
        _scripts = scripts;
        _scriptTriggers = scriptTriggers;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stored before subscribing, so every handler that can run already sees the real stopping
        // token.
        _stopping = stoppingToken;
        _monitor.SlotEventRaised += OnSlotEvent;
        try
        {
            // Parks until shutdown; the cancellation is swallowed so ExecuteAsync ends normally,
            // and the finally block unsubscribes so no new dispatches start, while bindings
            // already waiting see the same cancelled token.
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _monitor.SlotEventRaised -= OnSlotEvent;
        }
    }

    /// <summary>
    /// The handler returns at once so the monitor is never held up; DispatchAsync catches its own
    /// exceptions, so the discarded task does not carry an unobserved fault.
    /// </summary>
    private void OnSlotEvent(string slotId, string eventName) => _ = DispatchAsync(slotId, eventName);

    private async Task DispatchAsync(string slotId, string eventName)
    {
        try
        {
            // Runs before the slot lookup, so an event still cancels pending inverse waits even
            // when the slot is gone.
            _delayer.CancelInverse(slotId, eventName);
            var slot = await _slots.GetAsync(slotId);
            if (slot is null) return;
            // Event names match case-sensitively; each binding gets its own task, so several
            // delays run side by side, and a slot with no matching binding does nothing.
            foreach (var binding in slot.EventBindings.Where(b => string.Equals(b.Event, eventName, StringComparison.Ordinal)))
                _ = FireAsync(slot, binding, eventName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remote browser slot {Slot} event {Event} dispatch failed", slotId, eventName);
        }
    }

    private async Task FireAsync(RemoteBrowserSlot slot, RemoteBrowserEventBinding binding, string eventName)
    {
        try
        {
            // Only a true result from the delayer lets the binding act; a false result drops it
            // silently.
            if (!await _delayer.WaitAsync(slot.Id, eventName, binding.Id, binding.DelayMs, _stopping)) return;
            // Any target kind other than Script is treated as a deck button.
            var error = binding.TargetKind == RemoteBrowserSlotEvents.Script
                ? await RunScriptAsync(slot, binding, eventName)
                : await PressButtonAsync(slot, binding);
            if (error is not null)
                _logger.LogWarning("Remote browser slot {Slot} {Event} → {Kind} '{Target}': {Error}",
                    slot.Name, eventName, binding.TargetKind, binding.TargetId, error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so shutdown during a wait or call is not
            // logged as a failure.
            _logger.LogWarning(ex, "Remote browser slot {Slot} {Event} binding {Binding} failed", slot.Name, eventName, binding.Id);
        }
    }

    /// <summary>Presses (down, then up) the bound control of the bound deck; null when it ran, else the error.</summary>
    private async Task<string?> PressButtonAsync(RemoteBrowserSlot slot, RemoteBrowserEventBinding binding)
    {
        // Each failure is returned as text rather than thrown, so FireAsync logs it with the slot
        // and binding.
        if (string.IsNullOrWhiteSpace(binding.DeckId)) return "No deck chosen";
        var deck = await _decks.GetAsync(binding.DeckId);
        if (deck is null) return $"Deck '{binding.DeckId}' not found";
        // Without a page id the pages are searched in their Order and the first page holding the
        // control wins; with a page id only that page is searched.
        var pages = string.IsNullOrWhiteSpace(binding.PageId)
            ? deck.Pages.OrderBy(p => p.Order)
            : deck.Pages.Where(p => p.Id == binding.PageId);
        foreach (var page in pages)
        {
            var control = page.Controls.FirstOrDefault(c => c.Id == binding.TargetId);
            if (control is null) continue;
            // The surface names the slot, so the deck sees which remote browser pressed.
            var surface = "remote-browser:" + slot.Id;
            // Up is sent only when Down returned null; if Down reports an error, that error is
            // returned and no Up follows.
            return await _deckTriggers.TriggerAsync(deck, page, surface, control.Row, control.Col, DeckControlEvents.Down, ct: _stopping)
                   ?? await _deckTriggers.TriggerAsync(deck, page, surface, control.Row, control.Col, DeckControlEvents.Up, ct: _stopping);
        }
        return $"Button '{binding.TargetId}' not found in deck '{deck.Name}'";
    }

    /// <summary>Runs the bound script with the slot and event as its args; null when it ran, else the error.</summary>
    private async Task<string?> RunScriptAsync(RemoteBrowserSlot slot, RemoteBrowserEventBinding binding, string eventName)
    {
        // The target is tried as a script id first, then as a slug.
        var script = await _scripts.GetAsync(binding.TargetId) ?? await _scripts.GetBySlugAsync(binding.TargetId);
        if (script is null) return $"Script '{binding.TargetId}' not found";
        var result = await _scriptTriggers.RunStoredAsync(script, "remote-browser-slot",
            new Dictionary<string, object?> { ["slotId"] = slot.Id, ["slotName"] = slot.Name, ["event"] = eventName },
            ShowContext.System, _stopping);
        // A failed run without a message still yields an error text, so the failure is logged.
        return result.Success ? null : result.Error ?? "Script failed";
    }
}
