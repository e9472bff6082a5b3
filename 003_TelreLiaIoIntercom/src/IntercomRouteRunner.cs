using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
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
public sealed class IntercomRouteRunner : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IntercomService _intercom;
    private readonly LiveKitTokenService _tokens;
    private readonly IEndpointRegistry _registry;
    private readonly WebRtcSidecarLease _lease;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<IntercomRouteRunner> _logger;
    private readonly ConcurrentDictionary<string, Worker> _workers = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private sealed class Worker(IntercomRoute route, string signature)
    {
        public IntercomRoute Route { get; } = route;
        public string Signature { get; } = signature;
        public CancellationTokenSource Cts { get; } = new();
        public Task? Task { get; set; }
    }

    public IntercomRouteRunner(
        IntercomService intercom,
        LiveKitTokenService tokens,
        IEndpointRegistry registry,
        WebRtcSidecarLease lease,
        ILoggerFactory loggerFactory)
    {
        _intercom = intercom;
        _tokens = tokens;
        _registry = registry;
        _lease = lease;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<IntercomRouteRunner>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _intercom.RoutesChanged += Wake;
        _intercom.ChannelsChanged += Wake;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ReconcileAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Intercom route reconcile failed");
                }
                try { await _wake.WaitAsync(PollInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            _intercom.RoutesChanged -= Wake;
            _intercom.ChannelsChanged -= Wake;
            foreach (var id in _workers.Keys.ToList())
                await StopWorkerAsync(id);
        }
    }

    private void Wake()
    {
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task ReconcileAsync()
    {
        var channels = (await _intercom.GetChannelsAsync()).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        var wanted = (await _intercom.GetRoutesAsync())
            .Where(r => r.Enabled && channels.Contains(r.ChannelId) && !string.IsNullOrWhiteSpace(r.IoId))
            .ToDictionary(r => r.Id, StringComparer.Ordinal);

        foreach (var (id, worker) in _workers.ToList())
        {
            if (!wanted.TryGetValue(id, out var route) || Signature(route) != worker.Signature)
                await StopWorkerAsync(id);
        }
        foreach (var route in wanted.Values.Where(r => !_workers.ContainsKey(r.Id)))
        {
            var worker = new Worker(route, Signature(route));
            _workers[route.Id] = worker;
            worker.Task = Task.Run(() => route.Direction == "out"
                ? RunOutAsync(worker.Route, worker.Cts.Token)
                : RunInAsync(worker.Route, worker.Cts.Token));
        }
    }

    private static string Signature(IntercomRoute route)
        => $"{route.ChannelId}|{route.Direction}|{route.IoId}|{route.Gain}|{route.Name}";

    private async Task StopWorkerAsync(string id)
    {
        if (!_workers.TryRemove(id, out var worker)) return;
        worker.Cts.Cancel();
        if (worker.Task is { } task)
        {
            try { await task.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }
        worker.Cts.Dispose();
    }

    /// <summary>True once the SFU runs; starts it when it does not.</summary>
    private async Task<bool> SidecarReadyAsync(CancellationToken ct)
    {
        if (_intercom.LiveKitStatus is LiveKitStatus.Running) return true;
        await _intercom.EnsureSidecarAsync(ct);
        return _intercom.LiveKitStatus is LiveKitStatus.Running;
    }

    private async Task RunInAsync(IntercomRoute route, CancellationToken ct)
    {
        var bridge = new IntercomInputBridge(_loggerFactory.CreateLogger<IntercomInputBridge>());
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!await SidecarReadyAsync(ct))
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                if (_registry.GetById(route.IoId) is not IAudioCaptureEndpoint capture || !capture.IsOpen)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                var room = IntercomRoomNames.Channel(_intercom.TenantId, route.ChannelId);
                var tokens = _intercom.ResolveActiveWebRtcServer()?.Tokens ?? _tokens;
                var name = string.IsNullOrWhiteSpace(route.Name) ? capture.Name : route.Name;
                var token = tokens.GenerateToken("route:" + route.Id, room, LiveKitGrantOptions.BridgePublisher(),
                    name: name, ttl: TimeSpan.FromDays(7));
                await bridge.RunAsync(_intercom.BuildLoopbackRtcUrl(), token, "route-" + route.Id, capture, route.Gain, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Intercom route {Route} ({IoId} → channel {Channel}) failed; retrying",
                    route.Id, route.IoId, route.ChannelId);
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private async Task RunOutAsync(IntercomRoute route, CancellationToken ct)
    {
        try
        {
            while (!await SidecarReadyAsync(ct))
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var room = IntercomRoomNames.Channel(_intercom.TenantId, route.ChannelId);
        var name = "intercom-route-" + route.Id;
        // Every track of the room is mixed onto the output's first two channels.
        var egress = new WebRtcAudioEgressEndpoint(name, room, _intercom.ResolveActiveWebRtcServer()?.Id ?? "",
            route.IoId, "", _registry, _loggerFactory, _lease, startChannel: 1, channelCount: 2);
        egress.AssignId(name);
        try
        {
            await egress.OpenAsync(ct);
            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await egress.CloseAsync(CancellationToken.None);
        }
    }
}
