/*
 * Keeps one worker per enabled route that has an IoId and whose channel still exists, using the
 * base runner's rebuild and restart logic. The signature restarts a route when its channel,
 * direction, IoId, gain or name changes. Routes with direction "out" go to RunOutAsync; every
 * other direction goes to RunInAsync. An in route waits for the SFU and an open capture endpoint,
 * publishes through an IntercomInputBridge and retries every 3 s after failures. An out route
 * waits for the SFU once, then holds an egress endpoint open until cancellation.
 */
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Io.Audio;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Runs the enabled intercom routes: an <c>in</c> route streams its capture endpoint into the
/// channel's room through an <see cref="IntercomInputBridge"/>; an <c>out</c> route plays the
/// channel's room on its output endpoint through a <see cref="WebRtcAudioEgressEndpoint"/> of its
/// own that is not registered. Rebuilt when routes or channels change.
/// </summary>
public sealed class IntercomRouteRunner : IntercomRunnerBase<IntercomRoute>
{
    private readonly IEndpointRegistry _registry;
    private readonly WebRtcSidecarLease _lease;

    public IntercomRouteRunner(
        IntercomService intercom,
        LiveKitTokenService tokens,
        IEndpointRegistry registry,
        WebRtcSidecarLease lease,
        ILoggerFactory loggerFactory)
        : base(intercom, tokens, loggerFactory, "Intercom route reconcile failed")
    {
        _registry = registry;
        _lease = lease;
    }

    protected override void SubscribeChanges(Action wake) => Intercom.RoutesChanged += wake;

    protected override void UnsubscribeChanges(Action wake) => Intercom.RoutesChanged -= wake;

    protected override async Task<Dictionary<string, IntercomRoute>> GetWantedAsync()
    {
        // Channel ids are collected so routes that point at a deleted channel are dropped.
        var channels = (await Intercom.GetChannelsAsync()).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        return (await Intercom.GetRoutesAsync())
            .Where(r => r.Enabled && channels.Contains(r.ChannelId) && !string.IsNullOrWhiteSpace(r.IoId))
            .ToDictionary(r => r.Id, StringComparer.Ordinal);
    }

    protected override string Signature(IntercomRoute route)
        => $"{route.ChannelId}|{route.Direction}|{route.IoId}|{route.Gain}|{route.Name}";

    /// <summary>
    /// Only the exact value "out" selects egress. Anything else, including an unexpected value, is
    /// handled as an input route.
    /// </summary>
    protected override Task RunAsync(IntercomRoute route, CancellationToken ct)
        => route.Direction == "out" ? RunOutAsync(route, ct) : RunInAsync(route, ct);

    private async Task RunInAsync(IntercomRoute route, CancellationToken ct)
    {
        var bridge = new IntercomInputBridge(LoggerFactory.CreateLogger<IntercomInputBridge>());
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Starts the SFU if needed and waits 3 s between checks.
                if (!await SidecarReadyAsync(ct))
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                // A missing, non-capture or closed endpoint is polled again after 3 s rather than
                // treated as a failure.
                if (_registry.GetById(route.IoId) is not IAudioCaptureEndpoint capture || !capture.IsOpen)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                var room = IntercomRoomNames.Channel(Intercom.TenantId, route.ChannelId);
                // An empty route name falls back to the capture endpoint's name.
                var name = string.IsNullOrWhiteSpace(route.Name) ? capture.Name : route.Name;
                // The participant identity uses "route:" while the bridge label below uses
                // "route-".
                var token = ActiveTokens.GenerateToken("route:" + route.Id, room, LiveKitGrantOptions.BridgePublisher(),
                    name: name, ttl: TimeSpan.FromDays(7));
                // If the session ends without an exception, the loop reconnects at once.
                await bridge.RunAsync(Intercom.BuildLoopbackRtcUrl(), token, "route-" + route.Id, capture, route.Gain, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Intercom route {Route} ({IoId} → channel {Channel}) failed; retrying",
                    route.Id, route.IoId, route.ChannelId);
                // Cancellation during the retry delay ends the worker.
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private async Task RunOutAsync(IntercomRoute route, CancellationToken ct)
    {
        try
        {
            // Readiness is checked only once per worker. After this point the egress endpoint
            // handles reconnection itself.
            while (!await SidecarReadyAsync(ct))
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var room = IntercomRoomNames.Channel(Intercom.TenantId, route.ChannelId);
        var name = "intercom-route-" + route.Id;
        // Every track of the room is mixed onto the output's first two channels.
        var egress = new WebRtcAudioEgressEndpoint(name, room, Intercom.ResolveActiveWebRtcServer()?.Id ?? "",
            route.IoId, "", _registry, LoggerFactory, _lease, startChannel: 1, channelCount: 2);
        egress.AssignId(name);
        try
        {
            await egress.OpenAsync(ct);
            // Parks the worker until cancellation. The egress runs on its own meanwhile.
            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Uses CancellationToken.None because the worker token is already cancelled here, so
            // the close still runs.
            await egress.CloseAsync(CancellationToken.None);
        }
    }
}
