using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Runs one worker per wanted entry of the intercom (a route, a source member, an LLM binding):
/// rebuilds the set every five seconds and at once when the channels (or the runner's other
/// change events) change, restarts a worker whose signature changed, and stops every worker when
/// the host stops.
/// </summary>
public abstract class IntercomRunnerBase<TEntry> : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly string _reconcileFailedMessage;
    private readonly ConcurrentDictionary<string, Worker> _workers = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private sealed class Worker(string signature)
    {
        public string Signature { get; } = signature;
        public CancellationTokenSource Cts { get; } = new();
        public Task? Task { get; set; }
    }

    protected IntercomRunnerBase(
        IntercomService intercom,
        LiveKitTokenService tokens,
        ILoggerFactory loggerFactory,
        string reconcileFailedMessage)
    {
        Intercom = intercom;
        Tokens = tokens;
        LoggerFactory = loggerFactory;
        Logger = loggerFactory.CreateLogger(GetType());
        _reconcileFailedMessage = reconcileFailedMessage;
    }

    protected IntercomService Intercom { get; }

    /// <summary>The local SFU's token service, used while no WebRTC server endpoint is active.</summary>
    protected LiveKitTokenService Tokens { get; }

    protected ILoggerFactory LoggerFactory { get; }

    protected ILogger Logger { get; }

    /// <summary>The token service of the active WebRTC server endpoint, else the local one.</summary>
    protected LiveKitTokenService ActiveTokens => Intercom.ResolveActiveWebRtcServer()?.Tokens ?? Tokens;

    /// <summary>The entries that should run now, by id.</summary>
    protected abstract Task<Dictionary<string, TEntry>> GetWantedAsync();

    /// <summary>The settings of an entry whose change restarts its worker.</summary>
    protected abstract string Signature(TEntry entry);

    /// <summary>Runs an entry's worker until <paramref name="ct"/> is cancelled.</summary>
    protected abstract Task RunAsync(TEntry entry, CancellationToken ct);

    /// <summary>Subscribes <paramref name="wake"/> to the change events, besides the channels', that rebuild the workers.</summary>
    protected virtual void SubscribeChanges(Action wake) { }

    /// <summary>Undoes <see cref="SubscribeChanges"/>.</summary>
    protected virtual void UnsubscribeChanges(Action wake) { }

    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        SubscribeChanges(Wake);
        Intercom.ChannelsChanged += Wake;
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
                    Logger.LogWarning(ex, _reconcileFailedMessage);
                }
                try { await _wake.WaitAsync(PollInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            UnsubscribeChanges(Wake);
            Intercom.ChannelsChanged -= Wake;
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
        var wanted = await GetWantedAsync();
        foreach (var (id, worker) in _workers.ToList())
        {
            if (!wanted.TryGetValue(id, out var entry) || Signature(entry) != worker.Signature)
                await StopWorkerAsync(id);
        }
        foreach (var (id, entry) in wanted.Where(w => !_workers.ContainsKey(w.Key)))
        {
            var worker = new Worker(Signature(entry));
            _workers[id] = worker;
            worker.Task = Task.Run(() => RunAsync(entry, worker.Cts.Token));
        }
    }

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
    protected async Task<bool> SidecarReadyAsync(CancellationToken ct)
    {
        if (Intercom.LiveKitStatus is LiveKitStatus.Running) return true;
        await Intercom.EnsureSidecarAsync(ct);
        return Intercom.LiveKitStatus is LiveKitStatus.Running;
    }
}
