/*
 * Declares a registry of Commands keyed by id and a bus that runs one by id with optional
 * arguments.
 */
namespace TelreLia.Core.Commands;

public interface ICommandBus
{
    Task<CommandResult> ExecuteAsync(string commandId, Dictionary<string, object?>? args, ShowContext ctx, CancellationToken ct = default);
}

public interface ICommandRegistry
{
    void Register(Command command);
    void Unregister(string commandId);

    IReadOnlyList<Command> All { get; }
    Command? Get(string commandId);
}
