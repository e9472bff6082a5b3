using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using TelreLia.Plugins;

namespace TelreLia.Api.Hubs;

/// <summary>
/// The SignalR hub at <c>/hubs/interactive</c> for the display and admin pages of interactive
/// plugin instances. A client joins one instance in a role (<c>display</c> or <c>admin</c>) and
/// then receives its <c>stateChanged</c>, <c>broadcast</c>, <c>audioPlay</c>/<c>audioStop</c>
/// and <c>event</c> messages through <see cref="InteractiveService"/>.
/// </summary>
public sealed class InteractiveHub : Hub
{
    private readonly InteractiveService _interactives;

    public InteractiveHub(InteractiveService interactives)
    {
        _interactives = interactives;
    }

    /// <summary>
    /// Joins the instance <paramref name="systemId"/> in <paramref name="role"/> on
    /// <paramref name="surfaceId"/> and returns its state and config. When the instance requires
    /// its key (<c>iaKeyRequired</c> = "1"), <paramref name="key"/> must equal its <c>iaKey</c>.
    /// </summary>
    public async Task<InteractiveJoinResult> Join(string systemId, string role, string? surfaceId, string? key)
    {
        var endpoint = _interactives.Find(systemId)
                       ?? throw new HubException($"Interactive '{systemId}' not found");
        if (Property(endpoint, InteractiveConfig.KeyRequiredProperty) == "1"
            && !string.Equals(key, Property(endpoint, InteractiveConfig.KeyProperty), StringComparison.Ordinal))
        {
            throw new HubException($"Interactive '{systemId}' requires its access key");
        }

        // A connection belongs to one instance at a time: leaving the groups of an earlier join
        // keeps its messages from reaching this page.
        if (_interactives.GetClient(Context.ConnectionId) is { } previous)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, InteractiveService.GroupFor(previous.InstanceId));
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, InteractiveService.GroupFor(previous.InstanceId, previous.Role));
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, InteractiveService.GroupFor(systemId));
        await Groups.AddToGroupAsync(Context.ConnectionId, InteractiveService.GroupFor(systemId, role));
        _interactives.Join(Context.ConnectionId, systemId, role, surfaceId);
        return new InteractiveJoinResult(systemId, role, surfaceId, endpoint.InteractiveState, endpoint.InteractiveConfigSnapshot);
    }

    /// <summary>Sets a named state value of the joined instance; every client gets the change.</summary>
    public Task SetState(string systemId, string key, JsonElement value)
    {
        var (endpoint, _) = Joined(systemId);
        return endpoint.SetInteractiveStateAsync(key, InteractiveConfig.FromJson(value), Context.ConnectionAborted);
    }

    /// <summary>Hands an event of the page to the instance's <c>client_event(role, event, payload, client)</c> hook.</summary>
    public Task SendEvent(string systemId, string eventName, JsonElement payload)
    {
        var (endpoint, client) = Joined(systemId);
        return endpoint.InvokeInteractiveHookAsync("client_event",
            new object?[] { client.Role, eventName, InteractiveConfig.FromJson(payload), client.ToRow() },
            Context.ConnectionAborted);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _interactives.Leave(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    private (PluginEndpoint Endpoint, InteractiveClient Client) Joined(string systemId)
    {
        var client = _interactives.GetClient(Context.ConnectionId);
        if (client is null || client.InstanceId != systemId)
        {
            throw new HubException($"Join interactive '{systemId}' first");
        }
        var endpoint = _interactives.Find(systemId)
                       ?? throw new HubException($"Interactive '{systemId}' not found");
        return (endpoint, client);
    }

    private static string? Property(PluginEndpoint endpoint, string key) =>
        endpoint.Config.TryGetValue(key, out var value) ? value?.ToString() : null;
}
