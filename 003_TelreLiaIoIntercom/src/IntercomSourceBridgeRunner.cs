using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Intercom;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Runs the enabled source members of the intercom channels: each one bridges its source's room
/// into the channel's room through an <see cref="IntercomSourceBridge"/> as <c>bridge-src-{memberId}</c>.
/// Rebuilt when the channels change.
/// </summary>
public sealed class IntercomSourceBridgeRunner : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IntercomService _intercom;
    private readonly WebRtcContributorService _contributor;
    private readonly LiveKitTokenService _tokens;
    private readonly LiveKitRoomServiceClient _rooms;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<IntercomSourceBridgeRunner> _logger;
    private readonly ConcurrentDictionary<string, Worker> _workers = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private sealed class Worker(string channelId, IntercomChannelSourceMember member, string signature)
    {
        public string ChannelId { get; } = channelId;
        public IntercomChannelSourceMember Member { get; } = member;
        public string Signature { get; } = signature;
        public CancellationTokenSource Cts { get; } = new();
        public Task? Task { get; set; }
    }

    public IntercomSourceBridgeRunner(
        IntercomService intercom,
        WebRtcContributorService contributor,
        LiveKitTokenService tokens,
        LiveKitRoomServiceClient rooms,
        ILoggerFactory loggerFactory)
    {
        _intercom = intercom;
        _contributor = contributor;
        _tokens = tokens;
        _rooms = rooms;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<IntercomSourceBridgeRunner>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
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
                    _logger.LogWarning(ex, "Intercom source member reconcile failed");
                }
                try { await _wake.WaitAsync(PollInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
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
        var wanted = new Dictionary<string, (string ChannelId, IntercomChannelSourceMember Member)>(StringComparer.Ordinal);
        foreach (var channel in await _intercom.GetChannelsAsync())
        {
            foreach (var member in channel.SourceMembers.Where(m => m.Enabled && (m.IncludeAudio || m.IncludeVideo)))
                wanted[member.Id] = (channel.Id, member);
        }

        foreach (var (id, worker) in _workers.ToList())
        {
            if (!wanted.TryGetValue(id, out var entry) || Signature(entry.ChannelId, entry.Member) != worker.Signature)
                await StopWorkerAsync(id);
        }
        foreach (var (id, entry) in wanted.Where(w => !_workers.ContainsKey(w.Key)))
        {
            var worker = new Worker(entry.ChannelId, entry.Member, Signature(entry.ChannelId, entry.Member));
            _workers[id] = worker;
            worker.Task = Task.Run(() => RunAsync(worker, worker.Cts.Token));
        }
    }

    private static string Signature(string channelId, IntercomChannelSourceMember member)
        => $"{channelId}|{member.SourceId}|{member.IncludeAudio}|{member.IncludeVideo}|{member.DefaultVolume}";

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

    private async Task RunAsync(Worker worker, CancellationToken ct)
    {
        var member = worker.Member;
        var bridge = new IntercomSourceBridge(_loggerFactory.CreateLogger<IntercomSourceBridge>());
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_intercom.LiveKitStatus is not LiveKitStatus.Running)
                {
                    await _intercom.EnsureSidecarAsync(ct);
                    if (_intercom.LiveKitStatus is not LiveKitStatus.Running)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3), ct);
                        continue;
                    }
                }
                var tenant = _intercom.TenantId;
                var source = (await _contributor.ListSourcesAsync(ct))
                    .FirstOrDefault(s => string.Equals(s.Id, member.SourceId, StringComparison.Ordinal));
                var sourceRoom = source?.RoomName
                                 ?? IntercomRoomNames.Source(tenant, WebRtcContributorService.SanitizeId(member.SourceId));
                var destRoom = IntercomRoomNames.Channel(tenant, worker.ChannelId);
                var server = _intercom.ResolveActiveWebRtcServer();
                var tokens = server?.Tokens ?? _tokens;
                var identity = "bridge-src-" + member.Id;
                var destName = source?.Name ?? member.SourceId;
                var sourceToken = tokens.GenerateToken(identity, sourceRoom, LiveKitGrantOptions.BridgeSubscriber(),
                    name: destName, ttl: TimeSpan.FromDays(7));
                var destToken = tokens.GenerateToken(identity, destRoom, LiveKitGrantOptions.BridgePublisher(),
                    name: destName, ttl: TimeSpan.FromDays(7));
                await bridge.RunAsync(_intercom.BuildLoopbackRtcUrl(), sourceToken, destToken, destName, destRoom,
                    sourceRoom, member.DefaultVolume, member.IncludeAudio, member.IncludeVideo,
                    server?.RoomService ?? _rooms, RtcLinkCounters.Current, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Intercom source member {Member} ({Source} → channel {Channel}) failed; retrying",
                    member.Id, member.SourceId, worker.ChannelId);
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
            }
        }
    }
}
