using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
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
public sealed class PluginCommandCoordinator : IHostedService
{
    private readonly IEndpointRegistry _endpoints;
    private readonly ICommandRegistry _commands;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, Attached> _attached = new(StringComparer.Ordinal);

    public PluginCommandCoordinator(IEndpointRegistry endpoints, ICommandRegistry commands,
        ILogger<PluginCommandCoordinator> logger)
    {
        _endpoints = endpoints;
        _commands = commands;
        _logger = logger;
    }

    /// <summary>Raised with the instance id after its commands were registered, changed or removed.</summary>
    public event EventHandler<string>? DynamicCommandsChanged;

    /// <summary>Command id of one action of one plugin instance.</summary>
    public static string CommandId(string instanceId, string actionId) => $"plugin.{instanceId}.{actionId}";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _endpoints.EndpointAdded += OnEndpointAdded;
        _endpoints.EndpointRemoved += OnEndpointRemoved;
        foreach (var endpoint in _endpoints.GetAll().OfType<PluginEndpoint>())
            Attach(endpoint);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _endpoints.EndpointAdded -= OnEndpointAdded;
        _endpoints.EndpointRemoved -= OnEndpointRemoved;
        foreach (var id in _attached.Keys.ToList())
            Detach(id);
        return Task.CompletedTask;
    }

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is PluginEndpoint endpoint) Attach(endpoint);
    }

    private void OnEndpointRemoved(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is PluginEndpoint) Detach(e.Endpoint.Id);
    }

    private void Attach(PluginEndpoint endpoint)
    {
        Detach(endpoint.Id);
        var attached = new Attached(endpoint);
        attached.Handler = (_, _) => Sync(attached);
        _attached[endpoint.Id] = attached;
        endpoint.DynamicActionsChanged += attached.Handler;
        Sync(attached);
    }

    private void Detach(string endpointId)
    {
        if (!_attached.TryRemove(endpointId, out var attached)) return;
        attached.Endpoint.DynamicActionsChanged -= attached.Handler;
        bool any;
        lock (attached)
        {
            any = attached.CommandIds.Count > 0;
            foreach (var id in attached.CommandIds) _commands.Unregister(id);
            attached.CommandIds.Clear();
        }
        if (any) RaiseChanged(endpointId);
    }

    private void Sync(Attached attached)
    {
        var endpoint = attached.Endpoint;
        lock (attached)
        {
            var options = endpoint.ActionOptions;
            var next = new HashSet<string>(StringComparer.Ordinal);
            // Manifest actions first: a dynamic action never shadows one (the endpoint skips such ids).
            foreach (var action in endpoint.Manifest.Actions.Concat(endpoint.DynamicActions))
            {
                var id = CommandId(endpoint.Id, action.Id);
                if (!next.Add(id)) continue;
                options.TryGetValue(action.Id, out var argOptions);
                _commands.Register(new Command
                {
                    Id = id,
                    Summary = string.IsNullOrWhiteSpace(action.Description)
                        ? $"{(string.IsNullOrWhiteSpace(action.Label) ? action.Id : action.Label)} ({endpoint.Name})"
                        : action.Description,
                    Module = "plugins",
                    Args = [.. action.Args.Select(field => ToArgDef(field, argOptions))],
                    Handler = (_, args, ct) => InvokeAsync(endpoint, action.Id, args, ct),
                });
            }
            foreach (var stale in attached.CommandIds.Where(id => !next.Contains(id)))
                _commands.Unregister(stale);
            attached.CommandIds = next;
        }
        RaiseChanged(endpoint.Id);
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

    private void RaiseChanged(string endpointId)
    {
        try { DynamicCommandsChanged?.Invoke(this, endpointId); }
        catch (Exception ex) { _logger.LogWarning(ex, "Plugin command change listener failed"); }
    }

    private sealed class Attached(PluginEndpoint endpoint)
    {
        public PluginEndpoint Endpoint { get; } = endpoint;
        public EventHandler Handler { get; set; } = (_, _) => { };
        public HashSet<string> CommandIds { get; set; } = new(StringComparer.Ordinal);
    }
}
