using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;

namespace TelreLia.Core.Commands;

/// <summary>
/// Keeps a set of commands registered for every endpoint of type <typeparamref name="TEndpoint"/>
/// in the registry: built when the endpoint is added, rebuilt when it reports a change, and
/// unregistered when it is removed or the coordinator stops.
/// </summary>
public abstract class EndpointCommandCoordinator<TEndpoint> : EndpointRegistryFollower<TEndpoint>
    where TEndpoint : class, IShowEndpoint
{
    private readonly ICommandRegistry _commands;
    private readonly ConcurrentDictionary<string, Attached> _attached = new(StringComparer.Ordinal);

    protected EndpointCommandCoordinator(IEndpointRegistry endpoints, ICommandRegistry commands, ILogger logger)
        : base(endpoints)
    {
        _commands = commands;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>The endpoint's commands as they stand now; a repeated id keeps its first command.</summary>
    protected abstract IEnumerable<Command> BuildCommands(TEndpoint endpoint);

    /// <summary>Hooks <paramref name="handler"/> to the endpoint's "my commands changed" event.</summary>
    protected abstract void Subscribe(TEndpoint endpoint, EventHandler handler);

    /// <summary>Unhooks what <see cref="Subscribe"/> hooked.</summary>
    protected abstract void Unsubscribe(TEndpoint endpoint, EventHandler handler);

    /// <summary>Raises the coordinator's own change event for the endpoint.</summary>
    protected abstract void OnCommandsChanged(string endpointId);

    protected override IEnumerable<string> AttachedIds => _attached.Keys;

    protected override void Attach(TEndpoint endpoint)
    {
        // An endpoint replaced under the same id drops the old one's commands first.
        Detach(endpoint.Id);
        var attached = new Attached(endpoint);
        attached.Handler = (_, _) => Sync(attached);
        _attached[endpoint.Id] = attached;
        Subscribe(endpoint, attached.Handler);
        Sync(attached);
    }

    protected override void Detach(string endpointId)
    {
        if (!_attached.TryRemove(endpointId, out var attached)) return;
        Unsubscribe(attached.Endpoint, attached.Handler);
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
        lock (attached)
        {
            var next = new HashSet<string>(StringComparer.Ordinal);
            foreach (var command in BuildCommands(attached.Endpoint))
            {
                if (!next.Add(command.Id)) continue;
                _commands.Register(command);
            }
            foreach (var stale in attached.CommandIds.Where(id => !next.Contains(id)))
                _commands.Unregister(stale);
            attached.CommandIds = next;
        }
        RaiseChanged(attached.Endpoint.Id);
    }

    private void RaiseChanged(string endpointId)
    {
        try { OnCommandsChanged(endpointId); }
        catch (Exception ex) { Logger.LogWarning(ex, "Command change listener failed for endpoint {Id}", endpointId); }
    }

    private sealed class Attached(TEndpoint endpoint)
    {
        public TEndpoint Endpoint { get; } = endpoint;
        public EventHandler Handler { get; set; } = (_, _) => { };
        public HashSet<string> CommandIds { get; set; } = new(StringComparer.Ordinal);
    }
}
