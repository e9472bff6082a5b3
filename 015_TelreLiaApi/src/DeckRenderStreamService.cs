using Microsoft.Extensions.Hosting;
using TelreLia.Api.Hubs;
using TelreLia.Core.Decks;

namespace TelreLia.Api;

/// <summary>
/// While running, pushes the deck surface host's events to hub clients: a surface's view
/// changed (<c>deckSurfaceViewChanged</c>), a control's feedback changed
/// (<c>deckFeedbackChanged</c>) and a deck document changed (<c>deckChanged</c>).
/// </summary>
public sealed class DeckRenderStreamService : IHostedService
{
    private readonly IDeckSurfaceHost _host;
    private readonly ShowHubNotifier _hub;

    public DeckRenderStreamService(IDeckSurfaceHost host, ShowHubNotifier hub)
    {
        _host = host;
        _hub = hub;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The handlers are named methods, not lambdas, so StopAsync can detach the very same
        // delegates. While stopped, host events reach no client.
        _host.SurfaceViewChanged += OnSurfaceViewChanged;
        _host.FeedbackChanged += OnFeedbackChanged;
        _host.DeckChanged += OnDeckChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _host.SurfaceViewChanged -= OnSurfaceViewChanged;
        _host.FeedbackChanged -= OnFeedbackChanged;
        _host.DeckChanged -= OnDeckChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The send is not awaited, so the host's event handler returns at once. Hub delivery never
    /// holds up the code that raised the event.
    /// </summary>
    private void OnSurfaceViewChanged(string deckId, string surfaceId) =>
        _ = _hub.NotifyAsync("deckSurfaceViewChanged", deckId, new { deckId, surfaceId });

    private void OnFeedbackChanged(string deckId, string pageId, int row, int col, DeckStyleOverride style) =>
        _ = _hub.NotifyAsync("deckFeedbackChanged", deckId, new { deckId, pageId, row, col, style });

    private void OnDeckChanged(string deckId) =>
        _ = _hub.NotifyAsync("deckChanged", deckId, new { deckId });
}
