using System.Collections.Concurrent;
using System.Diagnostics;
using TelreLia.Core.Audio;

namespace TelreLia.Io.Audio.Services;

/// <summary>
/// Runs sequences (cue lists). Go runs the cue the sequence stands on and then the automatic cues
/// after it: a Delay cue <see cref="SequenceCue.DelayMs"/> after the cue before it ran, a Follow
/// cue when the player of the cue before it ends, an AutoFollowTime cue DelayMs after that player
/// started. The next Manual cue waits for the next Go. Players a sequence starts carry the tag
/// "sequence:{id}".
/// </summary>
public sealed class SequenceRunner
{
    private const int WaitStepMs = 20;

    private readonly SequenceStore _store;
    private readonly IPlayerService _players;
    private readonly ConcurrentDictionary<Guid, Run> _runs = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> _playerEnds = new();

    public SequenceRunner(SequenceStore store, IPlayerService players)
    {
        _store = store;
        _players = players;
        _players.PlayerStopped += (_, player) =>
        {
            if (_playerEnds.TryRemove(player.Id, out var ended)) ended.TrySetResult();
        };
    }

    /// <summary>The player tag of the players a sequence starts.</summary>
    public static string TagOf(Guid sequenceId) => $"sequence:{sequenceId}";

    /// <summary>
    /// Runs the cue the sequence stands on (the first cue after a Stop) and the automatic cues
    /// after it; a paused sequence is resumed first. Past the last cue nothing runs. Returns the
    /// state after the first cue ran, or null for an unknown sequence.
    /// </summary>
    public async Task<SequenceRunState?> GoAsync(Guid sequenceId)
    {
        var sequence = await _store.GetAsync(sequenceId);
        if (sequence is null) return null;
        var run = _runs.GetOrAdd(sequenceId, id => new Run(id));
        if (run.Paused) await ResumeAsync(sequenceId);

        var cues = sequence.Cues;
        int first;
        CancellationToken ct;
        lock (run)
        {
            first = run.Position;
            if (first >= cues.Count) return StateOf(run, sequence);
            // The automatic cues after the Go cue belong to this Go; the next Go starts at the next
            // Manual cue.
            var next = first + 1;
            while (next < cues.Count && cues[next].Timing != CueTimingType.Manual) next++;
            run.Position = next;
            run.ActiveChains++;
            ct = run.Cts.Token;
        }

        var firstRan = run.FirstCueRan(first);
        var chain = RunChainAsync(run, sequence, first, ct);
        // The Go cue itself runs before the answer unless it waits first; the rest goes on behind.
        if (cues[first].Timing is CueTimingType.Manual or CueTimingType.Follow)
        {
            await Task.WhenAny(chain, firstRan);
        }
        return StateOf(run, sequence);
    }

    /// <summary>
    /// Stops a sequence: pending automatic cues are dropped, its players stop and the next Go
    /// starts at the first cue. False for an unknown sequence.
    /// </summary>
    public async Task<bool> StopAsync(Guid sequenceId)
    {
        if (await _store.GetAsync(sequenceId) is null) return false;
        if (_runs.TryRemove(sequenceId, out var run))
        {
            lock (run)
            {
                run.Cts.Cancel();
                run.Paused = false;
                run.ResumeGate.TrySetResult();
            }
        }
        await _players.StopByTagAsync(TagOf(sequenceId));
        return true;
    }

    /// <summary>Pauses a sequence's players and holds its pending cues. False for an unknown sequence.</summary>
    public async Task<bool> PauseAsync(Guid sequenceId)
    {
        if (await _store.GetAsync(sequenceId) is null) return false;
        var run = _runs.GetOrAdd(sequenceId, id => new Run(id));
        lock (run)
        {
            if (!run.Paused)
            {
                run.Paused = true;
                run.ResumeGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        foreach (var player in PlayersOf(sequenceId))
            await _players.PauseAsync(player.Id);
        return true;
    }

    /// <summary>Resumes a paused sequence's players and pending cues. False for an unknown sequence.</summary>
    public async Task<bool> ResumeAsync(Guid sequenceId)
    {
        if (await _store.GetAsync(sequenceId) is null) return false;
        if (_runs.TryGetValue(sequenceId, out var run))
        {
            lock (run)
            {
                run.Paused = false;
                run.ResumeGate.TrySetResult();
            }
        }
        foreach (var player in PlayersOf(sequenceId))
            await _players.ResumeAsync(player.Id);
        return true;
    }

    /// <summary>The state of a sequence, or null for an unknown one.</summary>
    public async Task<SequenceRunState?> GetStateAsync(Guid sequenceId)
    {
        var sequence = await _store.GetAsync(sequenceId);
        if (sequence is null) return null;
        return _runs.TryGetValue(sequenceId, out var run)
            ? StateOf(run, sequence)
            : new SequenceRunState(sequenceId, SequenceState.Idle, null, sequence.Cues.FirstOrDefault()?.Id);
    }

    private SequenceRunState StateOf(Run run, Sequence sequence)
    {
        lock (run)
        {
            var state = run.Paused ? SequenceState.Paused
                : run.ActiveChains > 0 || PlayersOf(run.SequenceId).Count > 0 ? SequenceState.Running
                : SequenceState.Idle;
            var next = run.Position < sequence.Cues.Count ? sequence.Cues[run.Position].Id : (Guid?)null;
            return new SequenceRunState(run.SequenceId, state, run.CurrentCueId, next);
        }
    }

    private List<Player> PlayersOf(Guid sequenceId)
    {
        var tag = TagOf(sequenceId);
        return _players.GetActivePlayers().Where(p => p.PlayerTag == tag).ToList();
    }

    private async Task RunChainAsync(Run run, Sequence sequence, int first, CancellationToken ct)
    {
        await Task.Yield();
        try
        {
            Guid? previousPlayer = null;
            var previousRan = Stopwatch.StartNew();
            for (var i = first; i < sequence.Cues.Count; i++)
            {
                var cue = sequence.Cues[i];
                if (i > first && cue.Timing == CueTimingType.Manual) break;

                switch (cue.Timing)
                {
                    case CueTimingType.Delay:
                        await WaitAsync(run, cue.DelayMs, ct);
                        break;
                    case CueTimingType.AutoFollowTime:
                        await WaitAsync(run, cue.DelayMs - (int)previousRan.ElapsedMilliseconds, ct);
                        break;
                    case CueTimingType.Follow when previousPlayer is { } playerId:
                        await WhenPlayerEndsAsync(playerId, ct);
                        break;
                }
                await WhileRunningAsync(run, ct);
                ct.ThrowIfCancellationRequested();

                lock (run) run.CurrentCueId = cue.Id;
                previousRan.Restart();
                var goTo = await RunCueAsync(run, sequence, cue, ct);
                run.MarkCueRan(i);
                if (goTo is { } target)
                {
                    lock (run) run.Position = target;
                    break;
                }
                previousPlayer = run.CuePlayers.TryGetValue(cue.Id, out var started) ? started : null;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (run) run.ActiveChains--;
            run.MarkCueRan(first);
        }
    }

    /// <summary>Runs one cue's action; returns the index a GoTo cue moves the sequence to.</summary>
    private async Task<int?> RunCueAsync(Run run, Sequence sequence, SequenceCue cue, CancellationToken ct)
    {
        switch (cue.Action)
        {
            case CueActionType.Play:
                await StartAsync(run, cue, 0);
                break;
            case CueActionType.FadeIn when cue.AudioFileId is not null:
                await StartAsync(run, cue, cue.FadeMs);
                break;
            case CueActionType.FadeIn:
            case CueActionType.FadeTo:
                foreach (var id in Targets(run, cue))
                    await _players.FadeAsync(id, new FadeRequest { TargetVolume = cue.Volume, DurationMs = cue.FadeMs });
                break;
            case CueActionType.FadeOut:
                foreach (var id in Targets(run, cue))
                    await _players.FadeAsync(id, new FadeRequest { TargetVolume = 0f, DurationMs = cue.FadeMs, StopOnComplete = true });
                break;
            case CueActionType.Pause:
                foreach (var id in Targets(run, cue)) await _players.PauseAsync(id);
                break;
            case CueActionType.Resume:
                foreach (var id in Targets(run, cue)) await _players.ResumeAsync(id);
                break;
            case CueActionType.Stop:
                foreach (var id in Targets(run, cue)) await _players.StopAsync(id);
                break;
            case CueActionType.StopAll:
                await _players.StopAllAsync();
                break;
            case CueActionType.Wait:
                // A Delay or AutoFollowTime wait has already spent DelayMs before the cue ran.
                if (cue.Timing is CueTimingType.Manual or CueTimingType.Follow)
                    await WaitAsync(run, cue.DelayMs, ct);
                break;
            case CueActionType.GoTo:
                var index = sequence.Cues.FindIndex(c => c.Id == cue.TargetCueId);
                if (index >= 0) return index;
                break;
        }
        return null;
    }

    private async Task StartAsync(Run run, SequenceCue cue, int fadeInMs)
    {
        if (cue.AudioFileId is not { } fileId) return;
        var player = await _players.PlayAsync(new PlayRequest
        {
            AudioFileId = fileId,
            Volume = cue.Volume,
            FadeInMs = fadeInMs,
            PlayerTag = TagOf(run.SequenceId),
        });
        if (player.State != PlayerState.Error) run.CuePlayers[cue.Id] = player.Id;
    }

    /// <summary>The target cue's player, or every player of the sequence when the cue names none.</summary>
    private IEnumerable<Guid> Targets(Run run, SequenceCue cue)
    {
        if (cue.TargetCueId is { } target)
            return run.CuePlayers.TryGetValue(target, out var playerId) ? [playerId] : [];
        return PlayersOf(run.SequenceId).Select(p => p.Id).ToList();
    }

    private async Task WhenPlayerEndsAsync(Guid playerId, CancellationToken ct)
    {
        var ended = _playerEnds.GetOrAdd(playerId, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        // The player may have ended before the wait was registered.
        if (_players.GetPlayer(playerId) is null or { State: PlayerState.Stopped or PlayerState.Error })
        {
            _playerEnds.TryRemove(playerId, out _);
            return;
        }
        await ended.Task.WaitAsync(ct);
    }

    /// <summary>Waits <paramref name="ms"/> of running time: time spent paused does not count.</summary>
    private static async Task WaitAsync(Run run, int ms, CancellationToken ct)
    {
        var remaining = ms;
        var step = new Stopwatch();
        while (remaining > 0)
        {
            await WhileRunningAsync(run, ct);
            step.Restart();
            await Task.Delay(Math.Min(remaining, WaitStepMs), ct);
            remaining -= (int)step.ElapsedMilliseconds;
        }
    }

    private static Task WhileRunningAsync(Run run, CancellationToken ct)
    {
        lock (run) return run.Paused ? run.ResumeGate.Task.WaitAsync(ct) : Task.CompletedTask;
    }

    private sealed class Run
    {
        private readonly ConcurrentDictionary<int, TaskCompletionSource> _cueRan = new();

        public Run(Guid sequenceId) => SequenceId = sequenceId;

        public Guid SequenceId { get; }
        public int Position { get; set; }
        public Guid? CurrentCueId { get; set; }
        public int ActiveChains { get; set; }
        public bool Paused { get; set; }
        public TaskCompletionSource ResumeGate { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Cts { get; } = new();
        public ConcurrentDictionary<Guid, Guid> CuePlayers { get; } = new();

        /// <summary>Completes when the cue at <paramref name="index"/> has run (or its chain ended).</summary>
        public Task FirstCueRan(int index) =>
            _cueRan.GetOrAdd(index, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

        public void MarkCueRan(int index)
        {
            if (_cueRan.TryRemove(index, out var ran)) ran.TrySetResult();
        }
    }
}
