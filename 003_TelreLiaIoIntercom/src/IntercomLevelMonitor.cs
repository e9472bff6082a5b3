/*
 * Runs a loop that, every second or as soon as the intercom's channels change, lists the
 * participants of each channel room. It raises RosterUpdated when a room's serialized roster
 * differs from the last one, and starts or stops one worker per room that has non-monitor
 * participants. Each worker connects to its room as the monitor identity, starts a reader for
 * every subscribed remote audio track, and reconnects two seconds after the room drops. Readers
 * fold each frame's absolute sample peak into the worker's Peaks map and feed a DTMF detector. The
 * worker drains that map about every 100 ms into LevelsUpdated. On shutdown the channel handler is
 * detached and every worker is stopped.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using LiveKit.Rtc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Audio.Signaling;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Watches the intercom channel rooms: lists each room's participants every second and reports
/// the roster when it changes, and joins every room that has participants as a hidden
/// <c>monitor:levels</c> listener that measures each participant's audio peak and listens for
/// DTMF tones. Rebuilt when the channels change.
/// </summary>
public sealed class IntercomLevelMonitor : BackgroundService
{
    private const string MonitorIdentity = "monitor:levels";
    /// <summary>
    /// The audio stream is requested at this rate in mono, and the DTMF detector is built with the
    /// same rate, so the two stay in step.
    /// </summary>
    private const int SampleRate = 48_000;
    private static readonly TimeSpan RosterInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LevelInterval = TimeSpan.FromMilliseconds(100);

    private readonly IntercomService _intercom;
    private readonly LiveKitTokenService _tokens;
    private readonly ILogger<IntercomLevelMonitor> _logger;
    private readonly ConcurrentDictionary<string, Worker> _workers = new(StringComparer.Ordinal);
    /// <summary>
    /// Only SampleAsync reads and writes this map, and the loop runs it one call at a time, so a
    /// plain dictionary is used here.
    /// </summary>
    private readonly Dictionary<string, string> _lastRoster = new(StringComparer.Ordinal);
    /// <summary>
    /// The maximum count of 1 makes any number of ChannelsChanged events between samples collapse
    /// into a single early wake.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    private sealed class Worker(string roomName)
    {
        public string RoomName { get; } = roomName;
        public CancellationTokenSource Cts { get; } = new();
        /// <summary>
        /// The worker is added to the map before this is set, so StopWorkerAsync checks it for
        /// null.
        /// </summary>
        public Task? Task { get; set; }
        /// <summary>Highest peak per identity since the last level report.</summary>
        public ConcurrentDictionary<string, double> Peaks { get; } = new(StringComparer.Ordinal);
    }

    public IntercomLevelMonitor(IntercomService intercom, LiveKitTokenService tokens, ILogger<IntercomLevelMonitor> logger)
    {
        _intercom = intercom;
        _tokens = tokens;
        _logger = logger;
    }

    /// <summary>The participants of a channel room (without monitors), raised when they change.</summary>
    public event Action<string, IReadOnlyList<LiveKitRoomServiceClient.ParticipantInfo>>? RosterUpdated;

    /// <summary>Peak levels (0..1) per participant identity of a room, raised every 100 ms while audio arrives.</summary>
    public event Action<string, IReadOnlyDictionary<string, double>>? LevelsUpdated;

    /// <summary>A DTMF tone heard from a participant of a room.</summary>
    public event Action<string, string, DtmfDetection>? ToneDetected;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _intercom.ChannelsChanged += Wake;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await SampleAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Intercom roster sample failed");
                }
                // Waiting on the semaphore with a timeout ends the pause after RosterInterval or
                // at the next Wake, whichever comes first.
                try { await _wake.WaitAsync(RosterInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            _intercom.ChannelsChanged -= Wake;
            // The keys are copied first because StopWorkerAsync removes entries while this loop
            // runs.
            foreach (var room in _workers.Keys.ToList())
                await StopWorkerAsync(room);
        }
    }

    private void Wake()
    {
        // A release while a wake is already pending throws SemaphoreFullException, which is
        // ignored because one pending wake is enough.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task SampleAsync(CancellationToken ct)
    {
        // When LiveKit is not running, channelRooms and wanted stay empty, so the cleanup below
        // reports every known room as empty and stops every worker.
        var running = _intercom.LiveKitStatus is LiveKitStatus.Running;
        var channelRooms = new HashSet<string>(StringComparer.Ordinal);
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        if (running)
        {
            foreach (var channel in await _intercom.GetChannelsAsync())
            {
                var room = IntercomRoomNames.Channel(_intercom.TenantId, channel.Id);
                channelRooms.Add(room);
                var roster = (await _intercom.ListRoomParticipantsAsync(room, ct))
                    .Where(p => !p.Identity.StartsWith("monitor:", StringComparison.Ordinal))
                    .ToList();
                // Rosters are compared as JSON text, so a change in any serialized field or in
                // participant order counts as a change.
                var signature = JsonSerializer.Serialize(roster);
                if (!_lastRoster.TryGetValue(room, out var last) || last != signature)
                {
                    _lastRoster[room] = signature;
                    RosterUpdated?.Invoke(room, roster);
                }
                // An empty room is not joined, so the monitor never holds a room open on its own.
                if (roster.Count > 0)
                    wanted.Add(room);
            }
        }

        // A deleted channel, or every channel while the server is down, reports an empty roster once.
        foreach (var room in _lastRoster.Keys.Where(r => !channelRooms.Contains(r)).ToList())
        {
            // "[]" is the signature of an empty roster, so a room last reported as empty is not
            // reported empty a second time.
            if (_lastRoster[room] != "[]")
                RosterUpdated?.Invoke(room, Array.Empty<LiveKitRoomServiceClient.ParticipantInfo>());
            _lastRoster.Remove(room);
        }
        foreach (var room in _workers.Keys.Where(r => !wanted.Contains(r)).ToList())
            await StopWorkerAsync(room);
        foreach (var room in wanted.Where(r => !_workers.ContainsKey(r)))
        {
            var worker = new Worker(room);
            _workers[room] = worker;
            worker.Task = Task.Run(() => RunWorkerAsync(worker));
        }
    }

    private async Task StopWorkerAsync(string room)
    {
        if (!_workers.TryRemove(room, out var worker)) return;
        worker.Cts.Cancel();
        if (worker.Task is { } task)
        {
            // Waits at most four seconds; a timeout or a failed worker task is ignored, and the
            // token source is disposed either way.
            try { await task.WaitAsync(TimeSpan.FromSeconds(4)); } catch { }
        }
        worker.Cts.Dispose();
    }

    private async Task RunWorkerAsync(Worker worker)
    {
        var ct = worker.Cts.Token;
        while (!ct.IsCancellationRequested)
        {
            var room = new Room();
            // RunContinuationsAsynchronously keeps the Disconnected callback from running the
            // worker loop's continuation inline on the room's thread.
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // One linked source per connection attempt: cancelling it in the finally block ends
            // this connection's track readers while the worker goes on to reconnect.
            using var trackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            room.Disconnected += (_, _) => ended.TrySetResult();
            room.TrackSubscribed += (_, e) =>
            {
                if (e.Track is not RemoteAudioTrack audio) return;
                var identity = e.Participant?.Identity ?? "";
                if (identity.Length == 0 || identity.StartsWith("monitor:", StringComparison.Ordinal)) return;
                _ = Task.Run(() => ReadTrackAsync(worker, audio, identity, trackCts.Token), trackCts.Token);
            };
            try
            {
                // The token comes from the active WebRTC server's token service when one resolves,
                // otherwise from the injected service.
                var tokens = _intercom.ResolveActiveWebRtcServer()?.Tokens ?? _tokens;
                var token = tokens.GenerateToken(MonitorIdentity, worker.RoomName, LiveKitGrantOptions.Monitor(),
                    name: "Level monitor");
                await room.ConnectAsync(_intercom.BuildLoopbackRtcUrl(), token, new RoomOptions { AutoSubscribe = true }, ct);
                while (!ct.IsCancellationRequested && !ended.Task.IsCompleted)
                {
                    // The wait ends after 100 ms, or at once when the room disconnects, and the
                    // peaks gathered so far are reported either way.
                    await Task.WhenAny(Task.Delay(LevelInterval, ct), ended.Task);
                    ReportLevels(worker);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Level monitor for {Room} failed", worker.RoomName);
            }
            finally
            {
                trackCts.Cancel();
                try { await room.DisconnectAsync(); } catch { }
            }
            if (ct.IsCancellationRequested) return;
            // A two-second pause before reconnecting after a disconnect or failure; cancellation
            // during the pause ends the worker.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); } catch (OperationCanceledException) { return; }
        }
    }

    private void ReportLevels(Worker worker)
    {
        if (worker.Peaks.IsEmpty) return;
        var levels = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var identity in worker.Peaks.Keys.ToList())
        {
            // Each peak is removed as it is read, so the next report only covers newer audio; a
            // peak added after the key snapshot is sent with the next report.
            if (worker.Peaks.TryRemove(identity, out var peak))
                levels[identity] = Math.Round(peak, 4);
        }
        if (levels.Count > 0)
            LevelsUpdated?.Invoke(worker.RoomName, levels);
    }

    private async Task ReadTrackAsync(Worker worker, RemoteAudioTrack track, string identity, CancellationToken ct)
    {
        var detector = new DtmfDetector(SampleRate);
        detector.ToneDetected += detection =>
        {
            // A failing tone listener is logged rather than allowed to end the track reader.
            try { ToneDetected?.Invoke(worker.RoomName, identity, detection); }
            catch (Exception ex) { _logger.LogWarning(ex, "Tone listener failed for {Identity}", identity); }
        };
        try
        {
            using var stream = new AudioStream(track, SampleRate, 1);
            await foreach (var frame in stream.WithCancellation(ct))
            {
                var bytes = frame.Frame.DataBytes;
                // The frame bytes are read as 16-bit samples, with an odd trailing byte left out.
                var samples = MemoryMarshal.Cast<byte, short>(bytes.AsSpan(0, bytes.Length - bytes.Length % 2));
                var peak = 0;
                foreach (var s in samples)
                    peak = Math.Max(peak, Math.Abs((int)s));
                // The peak is scaled to 0..1: a peak of 16384 gives 0.5, and the value 32768 (from
                // sample -32768) gives 1.0.
                var level = Math.Min(1.0, peak / 32768.0);
                // Keeps the highest level seen for this identity since the last report.
                worker.Peaks.AddOrUpdate(identity, level, (_, current) => Math.Max(current, level));
                detector.Feed(samples);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Level stream from {Identity} in {Room} ended", identity, worker.RoomName);
        }
    }
}
