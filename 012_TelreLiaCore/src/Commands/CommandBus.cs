/*
 * Dispatches a command by id: it looks the command up in the registry, checks the caller's role
 * against the command's permission, and then awaits the handler. An unknown id, a denied
 * permission or a handler exception each come back as a failed CommandResult rather than as an
 * exception.
 */
namespace TelreLia.Core.Commands;

public class CommandBus : ICommandBus
{
    private readonly ICommandRegistry _registry;
    private readonly Modules.IPermissionService _permissions;

    public CommandBus(ICommandRegistry registry, Modules.IPermissionService permissions)
    {
        _registry = registry;
        _permissions = permissions;
    }

    public async Task<CommandResult> ExecuteAsync(string commandId, Dictionary<string, object?>? args, ShowContext ctx, CancellationToken ct = default)
    {
        var cmd = _registry.Get(commandId);
        if (cmd == null)
            return CommandResult.Fail($"Unknown command: {commandId}");

        // The check uses only ctx.Role, not the user id.
        if (!_permissions.HasPermission(ctx.Role, cmd.Permission))
            return CommandResult.Fail($"Permission denied: requires {cmd.Permission}");

        try
        {
            // Handlers always get a dictionary: null args arrive as an empty one.
            return await cmd.Handler(ctx, (args ?? new Dictionary<string, object?>())!, ct);
        }
        catch (Exception ex)
        {
            // Cancellation exceptions are caught here as well and reported as a failed result.
            return CommandResult.Fail($"Command execution failed: {ex.Message}");
        }
    }
}
