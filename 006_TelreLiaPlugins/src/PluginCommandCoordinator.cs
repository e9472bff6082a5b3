using Microsoft.Extensions.Logging;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;

namespace TelreLia.Plugins;

/// <summary>
/// Turns the actions of every registered <see cref="PluginEndpoint"/> — the manifest's and the
/// ones its script registers at run time — into commands (<c>plugin.{instanceId}.{actionId}</c>)
/// whose handler runs the action on the instance. The commands follow the instance's action set;
/// <see cref="DynamicCommandsChanged"/> carries the id of the instance whose commands changed.
/// </summary>
public sealed class PluginCommandCoordinator : EndpointCommandCoordinator<PluginEndpoint>
{
    public PluginCommandCoordinator(IEndpointRegistry endpoints, ICommandRegistry commands,
        ILogger<PluginCommandCoordinator> logger)
        : base(endpoints, commands, logger)
    {
    }

    /// <summary>Raised with the instance id after its commands were registered, changed or removed.</summary>
    public event EventHandler<string>? DynamicCommandsChanged;

    /// <summary>Command id of one action of one plugin instance.</summary>
    public static string CommandId(string instanceId, string actionId) => $"plugin.{instanceId}.{actionId}";

    protected override void Subscribe(PluginEndpoint endpoint, EventHandler handler) => endpoint.DynamicActionsChanged += handler;

    protected override void Unsubscribe(PluginEndpoint endpoint, EventHandler handler) => endpoint.DynamicActionsChanged -= handler;

    protected override void OnCommandsChanged(string endpointId) => DynamicCommandsChanged?.Invoke(this, endpointId);

    protected override IEnumerable<Command> BuildCommands(PluginEndpoint endpoint)
    {
        var options = endpoint.ActionOptions;
        // Manifest actions first: a dynamic action never shadows one (the endpoint skips such ids).
        foreach (var action in endpoint.Manifest.Actions.Concat(endpoint.DynamicActions))
        {
            options.TryGetValue(action.Id, out var argOptions);
            yield return new Command
            {
                Id = CommandId(endpoint.Id, action.Id),
                Summary = string.IsNullOrWhiteSpace(action.Description)
                    ? $"{(string.IsNullOrWhiteSpace(action.Label) ? action.Id : action.Label)} ({endpoint.Name})"
                    : action.Description,
                Module = "plugins",
                Args = [.. action.Args.Select(field => ToArgDef(field, argOptions))],
                Handler = (_, args, ct) => InvokeAsync(endpoint, action.Id, args, ct),
            };
        }
    }

    private static CommandArgDef ToArgDef(PluginConfigField field,
        IReadOnlyDictionary<string, IReadOnlyList<TelreLia.Scripting.Runtime.PluginSelectOption>>? runtimeOptions)
    {
        // Options the script registered for the argument win over the manifest's static ones.
        List<CommandArgOption>? options = runtimeOptions is not null && runtimeOptions.TryGetValue(field.Key, out var live)
            ? [.. live.Select(o => new CommandArgOption { Value = o.Value, Label = o.Label })]
            : field.Options?.Select(o => new CommandArgOption { Value = o }).ToList();
        return new CommandArgDef
        {
            Key = field.Key,
            Label = string.IsNullOrWhiteSpace(field.Label) ? null : field.Label,
            Type = field.Type,
            Required = field.Required,
            Default = field.DefaultAsString,
            Tooltip = field.Tooltip,
            Options = options,
            OptionsSource = field.OptionsSource,
        };
    }

    private static Task<CommandResult> InvokeAsync(PluginEndpoint endpoint, string actionId,
        Dictionary<string, object> args, CancellationToken ct) =>
        endpoint.InvokeActionAsync(actionId, args.ToDictionary(kv => kv.Key, kv => (object?)kv.Value), ct);
}
