using Microsoft.Extensions.Hosting;
using TelreLia.Api.Hubs;
using TelreLia.Core.Dmx.Flow;

namespace TelreLia.Api;

/// <summary>
/// While running, pushes DMX flow graph changes (<c>dmxFlowGraphChanged</c>) and activation
/// changes (<c>dmxFlowActivationChanged</c>) to the show hub, keyed by graph id.
/// </summary>
public sealed class DmxFlowNotifier : IHostedService
{
    private readonly DmxFlowEngine _engine;
    private readonly ShowHubNotifier _hub;

    public DmxFlowNotifier(DmxFlowEngine engine, ShowHubNotifier hub)
    {
        _engine = engine;
        _hub = hub;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The handlers are named methods so StopAsync removes the same delegates. While stopped,
        // graph and activation changes reach no client.
        _engine.GraphChanged += OnGraphChanged;
        _engine.ActivationChanged += OnActivationChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _engine.GraphChanged -= OnGraphChanged;
        _engine.ActivationChanged -= OnActivationChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// ChangeType is sent as its enum name, not its number. Sends are not awaited, so the engine
    /// never waits on the hub.
    /// </summary>
    private void OnGraphChanged(object? sender, DmxFlowGraphChangedEventArgs e)
        => _ = _hub.NotifyAsync("dmxFlowGraphChanged", e.GraphId,
            new { graphId = e.GraphId, name = e.GraphName, changeType = e.ChangeType.ToString() });

    private void OnActivationChanged(object? sender, DmxFlowActivationChangedEventArgs e)
        => _ = _hub.NotifyAsync("dmxFlowActivationChanged", e.GraphId,
            new { graphId = e.GraphId, name = e.GraphName, isActive = e.IsActive });
}
