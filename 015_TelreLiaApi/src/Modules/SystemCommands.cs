/*
 * Registers the server's built-in commands: endpoint start, stop and list over the endpoint config
 * store, the lifecycle service and the registry of live endpoints; a cluster status snapshot;
 * running a stored script by id or slug, or by OSC address, through the script trigger service;
 * and writing to the activity log. Endpoint commands find configurations by exact id through
 * FindConfigAsync. Both script commands turn the run's ScriptResult into a command result through
 * ScriptOutcome.
 */
using TelreLia.Api.Endpoints;
using TelreLia.Core.Cluster;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using TelreLia.Io;
using TelreLia.Scripting;

namespace TelreLia.Api.Modules;

/// <summary>
/// Registers the server's own commands: endpoint start/stop/list, the cluster status, running
/// stored scripts (directly and from OSC <c>/script/...</c> addresses) and writing to the
/// activity log.
/// </summary>
public static class SystemCommands
{
    /// <summary>Registers every system command in <paramref name="registry"/>.</summary>
    public static void Register(
        ICommandRegistry registry,
        IClusterTransport clusterTransport,
        EndpointRegistry endpointRegistry,
        IEndpointConfigStore endpointConfigs,
        IEndpointLifecycleService endpointLifecycle,
        ScriptStore scripts,
        LuaScriptHost luaScriptHost,
        ScriptLastRunStore scriptLastRuns,
        ScriptTriggerService scriptTriggers,
        ActivityLogService activityLog)
    {
        // One definition instance, shared by the start and stop commands.
        var endpointIdArg = new CommandArgDef { Key = "endpointId", Label = "Endpoint", Required = true, OptionsSource = "endpoints" };

        registry.Register(new Command
        {
            Id = "endpoint.start",
            Summary = "Open a configured endpoint",
            Module = "endpoints",
            Args = [endpointIdArg],
            Handler = async (_, args, ct) =>
            {
                var config = await FindConfigAsync(endpointConfigs, args.GetString("endpointId"));
                // The failure message reads the id from args again, so it quotes whatever the
                // caller sent, blank included.
                if (config is null) return CommandResult.Fail($"Endpoint '{args.GetString("endpointId")}' not found");
                // The reply reports the endpoint the lifecycle service returns, so IsOpen shows
                // what opening achieved.
                var endpoint = await endpointLifecycle.OpenEndpointAsync(config, ct);
                return CommandResult.Ok(new { endpoint.Id, endpoint.Name, endpoint.IsOpen });
            },
        });

        registry.Register(new Command
        {
            Id = "endpoint.stop",
            Summary = "Close a configured endpoint",
            Module = "endpoints",
            Args = [endpointIdArg],
            Handler = async (_, args, ct) =>
            {
                var config = await FindConfigAsync(endpointConfigs, args.GetString("endpointId"));
                if (config is null) return CommandResult.Fail($"Endpoint '{args.GetString("endpointId")}' not found");
                await endpointLifecycle.CloseEndpointAsync(config.Id, ct);
                // IsOpen is stated as false in the reply, not read back from the registry after
                // closing.
                return CommandResult.Ok(new { config.Id, config.Name, IsOpen = false });
            },
        });

        registry.Register(new Command
        {
            Id = "endpoint.list",
            Summary = "List the configured and running endpoints with their state",
            Module = "endpoints",
            Handler = async (_, _, _) =>
            {
                var configs = await endpointConfigs.LoadAllAsync();
                // Live endpoints are keyed by id with ordinal comparison, matching how
                // FindConfigAsync compares config ids.
                var live = endpointRegistry.GetAll().ToDictionary(e => e.Id, StringComparer.Ordinal);
                // Each configured endpoint appears once, in config order; with no live endpoint of
                // the same id it reports IsOpen false and Health null.
                var list = configs.Select(c =>
                {
                    live.TryGetValue(c.Id, out var endpoint);
                    return new
                    {
                        c.Id, c.Name, c.ProviderType, c.AutoStart,
                        IsOpen = endpoint?.IsOpen ?? false,
                        Health = endpoint?.Health.State.ToString(),
                    };
                }).ToList();
                // Live endpoints without a configuration are appended after the configured ones,
                // with AutoStart false. Property names, order and types match the first
                // projection, with Health cast to string?, so both are the same anonymous type and
                // AddRange accepts them.
                list.AddRange(live.Values
                    .Where(e => configs.All(c => c.Id != e.Id))
                    .Select(e => new
                    {
                        e.Id, e.Name, e.ProviderType, AutoStart = false,
                        e.IsOpen,
                        Health = (string?)e.Health.State.ToString(),
                    }));
                return CommandResult.Ok(list);
            },
        });

        // Reads the transport's ThisNode, IsLeader and Members at call time, so each call returns
        // the current view.
        registry.Register(new Command
        {
            Id = "cluster.status",
            Summary = "This node and the cluster members it knows",
            Module = "cluster",
            Handler = (_, _, _) => Task.FromResult(CommandResult.Ok(new
            {
                thisNode = clusterTransport.ThisNode,
                isLeader = clusterTransport.IsLeader,
                members = clusterTransport.Members,
            })),
        });

        registry.Register(new Command
        {
            Id = "script.run",
            Summary = "Run a stored script by id or slug",
            Module = "scripts",
            Args =
            [
                new CommandArgDef { Key = "scriptId", Label = "Script", OptionsSource = "scripts" },
                new CommandArgDef { Key = "slug", Placeholder = "instead of the id" },
                new CommandArgDef { Key = "args", Type = "json", Tooltip = "Passed to the script as the global args" },
            ],
            Handler = async (ctx, args, ct) =>
            {
                var scriptId = args.GetString("scriptId");
                var slug = args.GetString("slug");
                // Same precedence as elsewhere: a non-blank scriptId wins and slug is ignored.
                var script = !string.IsNullOrWhiteSpace(scriptId) ? await scripts.GetAsync(scriptId)
                    : !string.IsNullOrWhiteSpace(slug) ? await scripts.GetBySlugAsync(slug)
                    : null;
                if (script is null)
                {
                    // The error says what went wrong. With both blank the caller is told one is
                    // required; otherwise the message quotes scriptId if given, else slug, so slug
                    // "intro" with no match gives "Script 'intro' not found".
                    return string.IsNullOrWhiteSpace(scriptId) && string.IsNullOrWhiteSpace(slug)
                        ? CommandResult.Fail("scriptId or slug is required")
                        : CommandResult.Fail($"Script '{(string.IsNullOrWhiteSpace(scriptId) ? slug : scriptId)}' not found");
                }
                // Disabled scripts are refused here, before the trigger service is called.
                if (!script.Enabled) return CommandResult.Fail($"Script '{script.Name}' is disabled");
                // When "args" is absent, scriptArgs stays null; whatever object is present is
                // passed on unchanged, with the trigger name "command" and the caller's context.
                args.TryGetValue("args", out var scriptArgs);
                return ScriptOutcome(await scriptTriggers.RunStoredAsync(script, "command", scriptArgs, ctx, ct));
            },
        });

        registry.Register(new Command
        {
            Id = "script.osc-trigger",
            Summary = "Run onOscTrigger of the script whose slug ends an OSC /script/ address",
            Module = "scripts",
            Args =
            [
                new CommandArgDef { Key = "path", Label = "OSC address", Required = true, Placeholder = "/script/<slug>" },
            ],
            Handler = async (_, args, ct) =>
            {
                var path = args.GetString("path");
                if (string.IsNullOrWhiteSpace(path)) return CommandResult.Fail("path is required");
                var oscArgs = new List<object?>();
                // OSC arguments are gathered from arg0 upward and stop at the first missing index,
                // so with arg0, arg1 and arg3 present only the first two are passed.
                for (int i = 0; args.TryGetValue($"arg{i}", out var value); i++) oscArgs.Add(value);
                var result = await scriptTriggers.DispatchOscAsync(path, oscArgs, ct);
                // A null result means DispatchOscAsync found no script for the address.
                return result is null ? CommandResult.Fail($"No script for {path}") : ScriptOutcome(result);
            },
        });

        registry.Register(new Command
        {
            Id = "system.log",
            Summary = "Write a line to the activity log",
            Module = "system",
            Args =
            [
                new CommandArgDef { Key = "message", Required = true },
                new CommandArgDef
                {
                    Key = "level",
                    Type = "select",
                    Default = "Info",
                    Options =
                    [
                        new CommandArgOption { Value = "Info" },
                        new CommandArgOption { Value = "Warning" },
                        new CommandArgOption { Value = "Error" },
                    ],
                },
            ],
            Handler = (_, args, _) =>
            {
                var message = args.GetString("message");
                // The handler checks message itself, and also rejects a value that is only
                // whitespace.
                if (string.IsNullOrWhiteSpace(message)) return Task.FromResult(CommandResult.Fail("message is required"));
                // The level text goes to WriteSystem as given, "Info" when absent; it is not
                // checked against the three options here. The reply carries the entry written.
                var entry = activityLog.WriteSystem(args.GetString("level", "Info"), message);
                return Task.FromResult(CommandResult.Ok(entry));
            },
        });
    }

    /// <summary>A script run's value and logs, or its error when it failed.</summary>
    private static CommandResult ScriptOutcome(ScriptResult result)
        => result.Success
            ? CommandResult.Ok(new { result.Value, result.Logs })
            : CommandResult.Fail(result.Error ?? "Script failed");

    /// <summary>
    /// A blank id returns null without loading. Otherwise every config is loaded and the first
    /// whose Id equals id exactly, with case counting, is returned.
    /// </summary>
    private static async Task<EndpointConfig?> FindConfigAsync(IEndpointConfigStore store, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var configs = await store.LoadAllAsync();
        return configs.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
    }
}
