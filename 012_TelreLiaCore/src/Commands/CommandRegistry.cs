/*
 * Thread-safe store of commands keyed by id. Registering a known id replaces the existing command,
 * unregistering an unknown id does nothing, and Get returns null for an unknown id.
 */
using System.Collections.Concurrent;

namespace TelreLia.Core.Commands;

public class CommandRegistry : ICommandRegistry
{
    private readonly ConcurrentDictionary<string, Command> _commands = new();

    public void Register(Command command)
    {
        _commands[command.Id] = command;
    }

    public void Unregister(string commandId)
    {
        _commands.TryRemove(commandId, out _);
    }

    /// <summary>
    /// Builds a new list sorted by id on each read.
    /// </summary>
    public IReadOnlyList<Command> All => _commands.Values.OrderBy(c => c.Id).ToList();

    public Command? Get(string commandId)
    {
        return _commands.TryGetValue(commandId, out var command) ? command : null;
    }
}
