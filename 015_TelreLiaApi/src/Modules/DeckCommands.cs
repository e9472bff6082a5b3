/*
 * Registers deck.trigger, which fires one control of a deck page on behalf of the caller. The
 * handler finds the deck by id and then by name, and picks the page by id, by name or as the
 * lowest-ordered page. It then checks row and col and normalises the event. Finally it hands
 * everything, including the calling surface from the context, to the trigger service, whose null
 * answer means success and any other string is the failure message.
 */
using TelreLia.Core.Commands;
using TelreLia.Core.Decks;

namespace TelreLia.Api.Modules;

/// <summary>Registers the deck commands.</summary>
public static class DeckCommands
{
    /// <summary>
    /// Registers <c>deck.trigger</c>: fires the control at (row, col) of a deck page as if it were
    /// pressed on the caller's surface.
    /// </summary>
    public static void Register(ICommandRegistry registry, DeckStore decks, DeckTriggerService triggers)
    {
        // The event defaults to Down and offers six choices: down, up, long press, press and both
        // rotation directions.
        registry.Register(new Command
        {
            Id = "deck.trigger",
            Summary = "Fire a deck control (its actions for the event) by deck, page, row and column",
            Module = "decks",
            Args =
            [
                new CommandArgDef { Key = "deck", Label = "Deck (id or name)", Required = true },
                new CommandArgDef { Key = "page", Label = "Page (id or name)", Placeholder = "lowest-order page" },
                new CommandArgDef { Key = "row", Type = "number", Required = true },
                new CommandArgDef { Key = "col", Type = "number", Required = true },
                new CommandArgDef
                {
                    Key = "event",
                    Type = "select",
                    Default = DeckControlEvents.Down,
                    Options =
                    [
                        new CommandArgOption { Value = DeckControlEvents.Down },
                        new CommandArgOption { Value = DeckControlEvents.Up },
                        new CommandArgOption { Value = DeckControlEvents.LongPress },
                        new CommandArgOption { Value = DeckControlEvents.Press },
                        new CommandArgOption { Value = DeckControlEvents.RotateCw },
                        new CommandArgOption { Value = DeckControlEvents.RotateCcw },
                    ],
                },
            ],
            Handler = async (ctx, args, ct) =>
            {
                var deckRef = args.GetString("deck");
                if (string.IsNullOrWhiteSpace(deckRef)) return CommandResult.Fail("deck is required");
                // The store is asked by id first. If that finds nothing, every deck is scanned and
                // the first whose name matches without regard to case is used.
                var deck = await decks.GetAsync(deckRef)
                           ?? (await decks.GetAllAsync()).FirstOrDefault(d =>
                               string.Equals(d.Name, deckRef, StringComparison.OrdinalIgnoreCase));
                if (deck is null) return CommandResult.Fail($"Deck '{deckRef}' not found");

                var pageRef = args.GetString("page");
                // A blank page argument selects the page with the lowest Order. Otherwise an
                // exact, case-sensitive id match is tried before a case-insensitive name match.
                var page = string.IsNullOrWhiteSpace(pageRef)
                    ? deck.Pages.OrderBy(p => p.Order).FirstOrDefault()
                    : deck.Pages.FirstOrDefault(p => p.Id == pageRef)
                      ?? deck.Pages.FirstOrDefault(p => string.Equals(p.Name, pageRef, StringComparison.OrdinalIgnoreCase));
                if (page is null) return CommandResult.Fail($"Page '{pageRef}' not found in deck '{deck.Name}'");

                // row and col are checked only after the deck and page resolve, so a missing deck
                // or page is reported first.
                if (!args.ContainsKey("row") || !args.ContainsKey("col"))
                    return CommandResult.Fail("row and col are required");
                var evt = args.GetString("event", DeckControlEvents.Down);
                // An explicitly empty event string falls back to Down, the same as an omitted one.
                if (string.IsNullOrEmpty(evt)) evt = DeckControlEvents.Down;

                // The caller's surface is passed from the context, and null fills the parameter
                // after the event. The returned string, if any, becomes the failure message.
                var error = await triggers.TriggerAsync(deck, page, ctx.Surface,
                    args.GetInt("row"), args.GetInt("col"), evt, null, ct);
                return error is null ? CommandResult.Ok() : CommandResult.Fail(error);
            },
        });
    }
}
