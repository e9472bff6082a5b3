/*
 * Describes one dispatchable command: its id, summary, the permission the bus checks (default
 * show:operate), owning module, optional argument definitions and the async handler the bus
 * awaits.
 */
namespace TelreLia.Core.Commands;

public class Command
{
    public required string Id { get; init; }
    public required string Summary { get; init; }
    public string Permission { get; init; } = "show:operate";
    public string Module { get; init; } = "core";
    public required Func<ShowContext, Dictionary<string, object>, CancellationToken, Task<CommandResult>> Handler { get; init; }
    public List<CommandArgDef>? Args { get; init; }
    public bool HideFromCatalog { get; init; }
}
