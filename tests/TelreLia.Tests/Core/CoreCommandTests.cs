/*
 * Runs commands through CommandBus with a stub permission check and two registered commands: one
 * records its arguments, the other throws. ExecuteAsync looks up the command, checks the caller's
 * role against the command's permission, then runs the handler. Unknown ids, denials and handler
 * exceptions all come back as failed results with an Error, not as thrown exceptions.
 */
using TelreLia.Core.Commands;
using TelreLia.Core.Modules;

namespace TelreLia.Tests.Core;

public class CoreCommandTests
{
    /// <summary>
    /// Admin holds every permission; any other role holds only show:view.
    /// </summary>
    private sealed class RolePermissions : IPermissionService
    {
        public bool HasPermission(string role, string permission) => role == "admin" || permission == "show:view";
    }

    /// <summary>
    /// seen collects the argument dictionaries that reach dmx.set, so the tests can tell whether
    /// the handler ran.
    /// </summary>
    private static (ICommandBus bus, List<Dictionary<string, object>> seen) Build()
    {
        var registry = new CommandRegistry();
        var seen = new List<Dictionary<string, object>>();
        registry.Register(new Command
        {
            Id = "dmx.set",
            Summary = "Set a channel",
            Permission = "show:operate",
            Handler = (_, args, _) =>
            {
                seen.Add(args);
                // The result carries the argument count.
                return Task.FromResult(CommandResult.Ok(args.Count));
            },
        });
        registry.Register(new Command
        {
            Id = "boom",
            Summary = "Throws",
            Permission = "show:view",
            Handler = (_, _, _) => throw new InvalidOperationException("bad state"),
        });
        return (new CommandBus(registry, new RolePermissions()), seen);
    }

    [Fact]
    public async Task Bus_runs_a_registered_command_with_its_args()
    {
        var (bus, seen) = Build();
        var result = await bus.ExecuteAsync("dmx.set", new Dictionary<string, object?> { ["channel"] = 1 }, new ShowContext { Role = "admin" });
        Assert.True(result.Success);
        Assert.Equal(1, seen.Single()["channel"]);
    }

    [Fact]
    public async Task Null_args_reach_the_handler_as_an_empty_dictionary()
    {
        var (bus, seen) = Build();
        var result = await bus.ExecuteAsync("dmx.set", null, new ShowContext { Role = "admin" });
        Assert.True(result.Success);
        Assert.Empty(seen.Single());
    }

    [Fact]
    public async Task Unknown_denied_and_throwing_commands_fail_without_escaping()
    {
        var (bus, seen) = Build();
        Assert.Contains("Unknown command", (await bus.ExecuteAsync("nope", null, new ShowContext { Role = "admin" })).Error);
        // viewer lacks show:operate, so dmx.set is denied before its handler runs.
        Assert.Contains("Permission denied", (await bus.ExecuteAsync("dmx.set", null, new ShowContext { Role = "viewer" })).Error);
        // boom needs only show:view, so a viewer gets to run it, and its exception message becomes
        // the Error.
        Assert.Contains("bad state", (await bus.ExecuteAsync("boom", null, new ShowContext { Role = "viewer" })).Error);
        Assert.Empty(seen);
    }
}
