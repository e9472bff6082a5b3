/*
 * Keeps a table of running players, each pairing a UI-facing Player model with an engine
 * AudioPlayer, and drives playback through the AudioEngine. PlayAsync resolves a file from the
 * library or a direct path, builds both objects, wires engine events back into the model, and
 * registers spatial routing when the sink is a spatial layout. Control methods find the entry by
 * id, act on the engine player, mirror the change into the model and raise an event. Stops mark
 * the model Stopped at once, remove the entry about 100 ms later and free its small friendly
 * number. Readers call UpdatePlayerFromAudio so that position, meters and state follow the engine.
 */
using System.Collections.Concurrent;
using System.IO;
using TelreLia.Io.Audio.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;

namespace TelreLia.Io.Audio.Services;

/// <summary>
/// Main player service implementation.
/// Manages active players and coordinates with the audio engine.
/// </summary>
public class PlayerService : IPlayerService
{
    /// <summary>
    /// Each PlayAsync call and each background play-count update opens its own scope, so scoped
    /// services such as ILibraryService are resolved per call and not held by this service.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AudioEngine _audioEngine;
    /// <summary>
    /// Optional; when it or the router is null, SetupSpatialRoutingAsync does nothing, and the
    /// router cleanup calls elsewhere are null-conditional.
    /// </summary>
    private readonly ISpatialService? _spatialService;
    private readonly SpatialAudioRouter? _spatialRouter;
    /// <summary>
    /// Keyed by the Player model Id. After a stop an entry stays here in Stopped state for about
    /// 100 ms before removal, which is why the readers filter on State.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PlayerEntry> _players = new();
    private readonly object _friendlyIdLock = new object();
    /// <summary>
    /// Numbers currently handed out as FriendlyId. Allocation and release run on request threads
    /// and on delay continuations, so every access goes through _friendlyIdLock.
    /// </summary>
    private readonly HashSet<int> _usedFriendlyIds = new HashSet<int>();

    public event EventHandler<Player>? PlayerStarted;
    public event EventHandler<Player>? PlayerStopped;
    public event EventHandler<Player>? PlayerStateChanged;
    public event EventHandler<Player>? PlayerSeeked;

    /// <summary>Fires after <see cref="MasterVolume"/> or mute actually changes.</summary>
    public event EventHandler? MasterChanged;

    /// <summary>
    /// Master volume (0-1), scales every engine output (local + network).
    /// Backed by the <see cref="AudioEngine"/>.
    /// </summary>
    public float MasterVolume
    {
        get => _audioEngine.MasterVolume;
        set
        {
            // Compares the engine's value read back after assignment, not the requested one, so an
            // assignment that leaves the engine value unchanged raises no MasterChanged.
            var old = _audioEngine.MasterVolume;
            _audioEngine.MasterVolume = value;
            if (_audioEngine.MasterVolume != old) MasterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Mutes / unmutes all outputs without losing the volume setting.</summary>
    public bool MasterMuted
    {
        get => _audioEngine.MasterMuted;
        set
        {
            // Setting the current mute state again returns early, so no event fires.
            if (_audioEngine.MasterMuted == value) return;
            _audioEngine.MasterMuted = value;
            MasterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public PlayerService(IServiceScopeFactory scopeFactory, AudioEngine audioEngine,
        ISpatialService? spatialService = null, SpatialAudioRouter? spatialRouter = null)
    {
        _scopeFactory = scopeFactory;
        _audioEngine = audioEngine;
        _spatialService = spatialService;
        _spatialRouter = spatialRouter;
    }

    /// <summary>
    /// Refreshes every entry, including stopped ones still waiting for removal, then hides the
    /// Stopped ones. The filter runs when the caller enumerates the result.
    /// </summary>
    public IEnumerable<Player> GetActivePlayers()
    {
        foreach (var entry in _players.Values)
        {
            UpdatePlayerFromAudio(entry);
        }
        return _players.Values.Where(e => e.Model.State != Core.Audio.PlayerState.Stopped).Select(e => e.Model);
    }

    public Player? GetPlayer(Guid id)
    {
        if (_players.TryGetValue(id, out var entry))
        {
            UpdatePlayerFromAudio(entry);
            return entry.Model;
        }
        return null;
    }

    /// <summary>
    /// Friendly AppPlayer# id, or GUID string; otherwise an exact, case-sensitive <see cref="Player.PlayerTag"/>. Empty if none.
    /// </summary>
    public IReadOnlyList<Player> ResolvePlayers(string? idOrTagOrFriendlyId)
    {
        // Null, empty or whitespace input yields an empty list.
        if (string.IsNullOrWhiteSpace(idOrTagOrFriendlyId)) return Array.Empty<Player>();
        var input = idOrTagOrFriendlyId.Trim();
        // Any input that parses as an integer is treated only as a friendly id. For example, "3"
        // returns the active player with FriendlyId 3 and is never compared against tags.
        if (int.TryParse(input, out var friendlyId))
        {
            var p = GetActivePlayers().FirstOrDefault(x => x.FriendlyId is { } f && f == friendlyId);
            return p != null ? new[] { p } : Array.Empty<Player>();
        }

        if (Guid.TryParse(input, out var gid))
        {
            // GetPlayer can return an entry that is stopped but not yet removed, so the state test
            // below excludes it.
            var p = GetPlayer(gid);
            return p is { State: not Core.Audio.PlayerState.Stopped } ? new[] { p } : Array.Empty<Player>();
        }

        // A tag match can return several players, since more than one active player may share the
        // same tag.
        return GetActivePlayers().Where(p => string.Equals(p.PlayerTag, input, StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// Hands out the lowest free positive number. With {1, 2, 4} in use the scan returns 3, and a
    /// released 3 is reused by the next allocation.
    /// </summary>
    private int AllocateFriendlyId()
    {
        lock (_friendlyIdLock)
        {
            int id = 1;
            while (_usedFriendlyIds.Contains(id)) id++;
            _usedFriendlyIds.Add(id);
            return id;
        }
    }

    private void ReleaseFriendlyId(int? id)
    {
        // Error players never get a FriendlyId, so a null is ignored.
        if (id is not { } value) return;
        lock (_friendlyIdLock) _usedFriendlyIds.Remove(value);
    }

    /// <summary>
    /// For a device failure, a missing file or an exception while setting up or starting playback,
    /// returns a Player in Error state that is never stored in the table and has no FriendlyId.
    /// </summary>
    public async Task<Player> PlayAsync(PlayRequest request)
    {
        // Local playback needs a working audio device — UNLESS every channel is being
        // routed to a network sink (AES67 etc). In that case we can run "headless
        // playback": open the file, decode it, run it through the resampler/route/level
        // chain, and never touch a WaveOut. Useful when a receiver box (i5) is just
        // network-streaming and shouldn't need audio hardware, but ALSO useful for local
        // dev machines without a configured speaker — cartwall SFX goes out only via AES67.
        // We refuse fast when the engine reports unhealthy to avoid silent failures.
        if (!AudioSinkIds.IsNetworkSinkId(request.OutputSinkId))
        {
            // The health check only guards local sinks. An engine that is initialized but not
            // running counts as a failure even when the health state is good.
            var health = _audioEngine.Health.GetState();
            if (!health.IsHealthy || (_audioEngine.IsInitialized && !_audioEngine.IsRunning))
            {
                return new Player
                {
                    FileName = "(playback failed)",
                    AudioFileId = request.AudioFileId,
                    State = Core.Audio.PlayerState.Error,
                    ErrorMessage = health.ErrorMessage
                        ?? "No local audio device — that's OK. Skip hearing on this box, or send cartwall SFX to a network audio device (AES67, ST2110, Sonos, garden speaker, etc.) under I/O."
                };
            }
        }

        // Stays zero for direct file paths; UpdatePlayerFromAudio later copies the duration the
        // engine reports.
        var duration = TimeSpan.Zero;

        // Create a scope for database operations
        using var scope = _scopeFactory.CreateScope();

        // Resolve file path: by ID (library) or direct path (cartwall hotkey)
        string? filePath;
        string fileName;
        var libraryService = scope.ServiceProvider.GetService<ILibraryService>();
        // A library lookup wins whenever a library service is available and the id is non-empty.
        // FileName is only treated as a path when one of these is missing.
        if (libraryService != null && request.AudioFileId != Guid.Empty)
        {
            var file = await libraryService.GetByIdAsync(request.AudioFileId);
            if (file == null)
            {
                return new Player
                {
                    FileName = "(not found)",
                    AudioFileId = request.AudioFileId,
                    State = Core.Audio.PlayerState.Error,
                    ErrorMessage = $"Audio file not found: {request.AudioFileId}"
                };
            }
            filePath = file.FilePath;
            fileName = file.FileName;
            duration = file.Duration;

            // Fire-and-forget with its own scope, because the outer scope is disposed when
            // PlayAsync returns. Playback does not wait for this write, and its failures are not
            // observed here.
            _ = Task.Run(async () =>
            {
                using var updateScope = _scopeFactory.CreateScope();
                var service = updateScope.ServiceProvider.GetService<ILibraryService>();
                if (service != null)
                {
                    await service.UpdateAsync(request.AudioFileId, f =>
                    {
                        f.PlayCount++;
                        f.LastPlayedAt = DateTime.UtcNow;
                    });
                }
            });
        }
        else if (!string.IsNullOrEmpty(request.FileName) && File.Exists(request.FileName))
        {
            filePath = request.FileName;
            fileName = Path.GetFileName(request.FileName);
        }
        else
        {
            return new Player
            {
                FileName = request.FileName ?? "(unknown)",
                AudioFileId = request.AudioFileId,
                State = Core.Audio.PlayerState.Error,
                ErrorMessage = "No audio file found. Provide a valid AudioFileId or a direct file path in FileName."
            };
        }

        // Stops earlier players with the same tag before the new one is created, so the new play
        // replaces them. Entries that are already Stopped are skipped.
        if (request.StopExistingWithSameTag && !string.IsNullOrEmpty(request.PlayerTag))
        {
            var existing = _players.Values.Where(e => e.Model.PlayerTag == request.PlayerTag && e.Model.State != Core.Audio.PlayerState.Stopped).ToList();
            foreach (var e in existing)
            {
                await StopAsync(e.Model.Id);
            }
        }

        // The model starts as Playing, and a fade-in switches it to Fading below. The friendly id
        // allocated here has to be released on every path that drops the entry.
        var player = new Player
        {
            AudioFileId = request.AudioFileId,
            FileName = fileName,
            Duration = duration,
            Volume = request.Volume,
            IsLooping = request.Loop,
            InPoint = request.InPoint,
            OutPoint = request.OutPoint,
            PlayerTag = request.PlayerTag,
            OutputSinkId = request.OutputSinkId,
            State = Core.Audio.PlayerState.Playing,
            FriendlyId = AllocateFriendlyId()
        };

        // All settings are applied to the engine player before Play is called.
        var audioPlayer = _audioEngine.CreatePlayer(filePath);
        audioPlayer.Volume = request.Volume;
        audioPlayer.IsLooping = request.Loop;
        audioPlayer.InPoint = request.InPoint;
        audioPlayer.OutPoint = request.OutPoint;
        audioPlayer.AutoFadeOutMs = request.FadeOutMs;
        // The loop crossfade only applies when looping is on; otherwise it is forced to 0.
        audioPlayer.LoopOverlapCrossfadeMs = request.Loop ? request.LoopOverlapCrossfadeMs : 0;
        audioPlayer.OutputSinkId = request.OutputSinkId;
        audioPlayer.ChannelRouting = request.ChannelRouting;
        // A rate of zero or below falls back to normal speed, 1.
        audioPlayer.PlaybackRate = (float)(request.PlaybackRate > 0 ? request.PlaybackRate : 1f);

        // Looks up the entry by model id, so if a stop or a completed fade has already removed it,
        // the handler does nothing. The delayed removal uses TryRemove, so only one path frees the
        // engine player and the friendly id.
        audioPlayer.PlaybackEnded += (s, e) =>
        {
            if (_players.TryGetValue(player.Id, out var entry))
            {
                entry.Model.State = Core.Audio.PlayerState.Stopped;
                entry.Model.EndedNaturally = true;
                // Clean up spatial routing
                _audioEngine.UnregisterSpatialPlayer(entry.AudioPlayer.Id);
                _spatialRouter?.UnregisterSpatialPlayer(entry.Model.Id);
                PlayerStopped?.Invoke(this, entry.Model);
                // Give UI a moment to read inactive state before removing from list or freeing friendly ID.
                _ = Task.Delay(100).ContinueWith(t =>
                {
                    if (_players.TryRemove(player.Id, out _))
                    {
                        _audioEngine.RemovePlayer(audioPlayer.Id);
                        ReleaseFriendlyId(player.FriendlyId);
                    }
                });
            }
        };

        // Maps engine states onto model states. Playing stays Fading while the model is marked as
        // fading, and any state not listed maps to Stopped.
        audioPlayer.StateChanged += (s, state) =>
        {
            if (_players.TryGetValue(player.Id, out var entry))
            {
                entry.Model.State = state switch
                {
                    AudioPlayerState.Playing => entry.Model.IsFading ? Core.Audio.PlayerState.Fading : Core.Audio.PlayerState.Playing,
                    AudioPlayerState.Paused => Core.Audio.PlayerState.Paused,
                    AudioPlayerState.Stopped => Core.Audio.PlayerState.Stopped,
                    _ => Core.Audio.PlayerState.Stopped
                };
                PlayerStateChanged?.Invoke(this, entry.Model);
            }
        };

        // The entry is stored before Play so that events raised during Play can find it.
        var entry = new PlayerEntry(player, audioPlayer);
        _players[player.Id] = entry;

        try
        {
            // Set up spatial routing if output is a spatial layout
            if (AudioSinkIds.IsSpatialSinkId(request.OutputSinkId) && Guid.TryParse(request.OutputSinkId["spatial:".Length..], out var spatialOutputId))
            {
                await SetupSpatialRoutingAsync(player.Id, audioPlayer, spatialOutputId);
            }

            // A fade-in starts from silence. For example, with FadeInMs 500 and Volume 0.8, the
            // engine player starts at 0 and ramps to 0.8 over 500 ms, and the model records the
            // same fade fields.
            if (request.FadeInMs > 0)
            {
                audioPlayer.Volume = 0f;
                audioPlayer.Play();
                audioPlayer.FadeTo(request.Volume, request.FadeInMs);
                player.IsFading = true;
                player.FadeStartVolume = 0f;
                player.FadeTargetVolume = request.Volume;
                player.FadeDurationMs = request.FadeInMs;
                player.FadeStartedAt = DateTime.UtcNow;
                player.State = Core.Audio.PlayerState.Fading;
            }
            else
            {
                audioPlayer.Play();
            }
        }
        catch (Exception ex)
        {
            // Undoes the registration: the entry leaves the table, its friendly id is freed, and
            // the engine player is removed before the Error player is returned.
            _players.TryRemove(player.Id, out _);
            ReleaseFriendlyId(player.FriendlyId);
            _audioEngine.RemovePlayer(audioPlayer.Id);
            return new Player
            {
                FileName = fileName,
                AudioFileId = request.AudioFileId,
                State = Core.Audio.PlayerState.Error,
                ErrorMessage = "Could not open audio file: " + ex.Message
            };
        }

        // PlayerStarted is raised only for a player that actually started.
        PlayerStarted?.Invoke(this, player);
        return player;
    }

    /// <summary>
    /// Returns false for an unknown id. A player that is stopped but not yet removed still returns
    /// true and raises PlayerStopped again. The delayed TryRemove makes sure the engine player and
    /// friendly id are freed only once.
    /// </summary>
    public Task<bool> StopAsync(Guid id)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        entry.AudioPlayer.Stop();
        entry.Model.State = Core.Audio.PlayerState.Stopped;
        PlayerStopped?.Invoke(this, entry.Model);

        // Clean up spatial routing, then remove the player after a short delay
        _audioEngine.UnregisterSpatialPlayer(entry.AudioPlayer.Id);
        _spatialRouter?.UnregisterSpatialPlayer(entry.Model.Id);
        _ = Task.Delay(100).ContinueWith(_ =>
        {
            if (_players.TryRemove(id, out var removed))
            {
                _audioEngine.RemovePlayer(removed.AudioPlayer.Id);
                ReleaseFriendlyId(removed.Model.FriendlyId);
            }
        });
        return Task.FromResult(true);
    }

    public Task<bool> PauseAsync(Guid id)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        // Only a Playing or Fading player can be paused; any other state returns false.
        if (entry.Model.State != Core.Audio.PlayerState.Playing && entry.Model.State != Core.Audio.PlayerState.Fading)
            return Task.FromResult(false);

        entry.AudioPlayer.Pause();
        entry.Model.State = Core.Audio.PlayerState.Paused;
        PlayerStateChanged?.Invoke(this, entry.Model);
        return Task.FromResult(true);
    }

    public Task<bool> ResumeAsync(Guid id)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        // Only a Paused player can be resumed, and it comes back as Playing.
        if (entry.Model.State != Core.Audio.PlayerState.Paused)
            return Task.FromResult(false);

        entry.AudioPlayer.Resume();
        entry.Model.State = Core.Audio.PlayerState.Playing;
        PlayerStateChanged?.Invoke(this, entry.Model);
        return Task.FromResult(true);
    }

    public Task<bool> SeekAsync(Guid id, TimeSpan position)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        // Sets the model position at once, so readers see the new position before the next
        // refresh. Both PlayerStateChanged and PlayerSeeked are raised.
        entry.AudioPlayer.Seek(position);
        entry.Model.Position = position;
        PlayerStateChanged?.Invoke(this, entry.Model);
        PlayerSeeked?.Invoke(this, entry.Model);
        return Task.FromResult(true);
    }

    public Task<bool> SetVolumeAsync(Guid id, float volume)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        // The value is clamped to the 0–1 range, so 1.3 becomes 1 and -0.2 becomes 0.
        volume = Math.Clamp(volume, 0f, 1f);
        entry.AudioPlayer.Volume = volume;
        entry.Model.Volume = volume;
        PlayerStateChanged?.Invoke(this, entry.Model);
        return Task.FromResult(true);
    }

    public Task<bool> SetMutedAsync(Guid id, bool muted)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        if (muted)
        {
            // The volume before muting is kept on the entry and not on the model, so it can be
            // restored when the player is unmuted.
            entry.MutedVolume = entry.AudioPlayer.Volume;
            entry.AudioPlayer.Volume = 0f;
        }
        else if (entry.MutedVolume.HasValue)
        {
            entry.AudioPlayer.Volume = entry.MutedVolume.Value;
            entry.MutedVolume = null;
        }

        entry.Model.IsMuted = muted;
        PlayerStateChanged?.Invoke(this, entry.Model);
        return Task.FromResult(true);
    }

    public Task<bool> FadeAsync(Guid id, FadeRequest request)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        entry.Model.IsFading = true;
        // The start volume is read from the engine player at the moment the fade begins.
        entry.Model.FadeStartVolume = entry.AudioPlayer.Volume;
        entry.Model.FadeTargetVolume = request.TargetVolume;
        entry.Model.FadeDurationMs = request.DurationMs;
        // This timestamp identifies this fade. The follow-up task only acts if the model still
        // carries the same value.
        var fadeStartedAt = DateTime.UtcNow;
        entry.Model.FadeStartedAt = fadeStartedAt;
        entry.Model.StopOnFadeComplete = request.StopOnComplete;
        entry.Model.State = Core.Audio.PlayerState.Fading;

        entry.AudioPlayer.FadeTo(request.TargetVolume, request.DurationMs, request.StopOnComplete);
        PlayerStateChanged?.Invoke(this, entry.Model);

        _ = Task.Run(async () =>
        {
            // Waits 50 ms past the fade length so the engine's FadeTo has finished before the
            // model is settled. If the player was stopped or removed in the meantime, or a newer
            // fade has replaced this one, nothing is done.
            await Task.Delay(request.DurationMs + 50);
            if (_players.TryGetValue(id, out var e) && e.Model.FadeStartedAt == fadeStartedAt)
            {
                e.Model.IsFading = false;
                e.Model.Volume = request.TargetVolume;

                // Unlike StopAsync, this path removes the entry at once. TryRemove keeps a stop's
                // delayed removal from freeing the engine player or friendly id a second time.
                if (request.StopOnComplete)
                {
                    e.Model.State = Core.Audio.PlayerState.Stopped;
                    PlayerStopped?.Invoke(this, e.Model);
                    _audioEngine.UnregisterSpatialPlayer(e.AudioPlayer.Id);
                    _spatialRouter?.UnregisterSpatialPlayer(e.Model.Id);
                    if (_players.TryRemove(id, out _))
                    {
                        _audioEngine.RemovePlayer(e.AudioPlayer.Id);
                        ReleaseFriendlyId(e.Model.FriendlyId);
                    }
                }
                else
                {
                    // A fade that does not stop the player ends with the model set back to Playing
                    // at the target volume.
                    e.Model.State = Core.Audio.PlayerState.Playing;
                    PlayerStateChanged?.Invoke(this, e.Model);
                }
            }
        });

        return Task.FromResult(true);
    }

    public Task<bool> SetLoopAsync(Guid id, bool loop)
    {
        if (!_players.TryGetValue(id, out var entry))
            return Task.FromResult(false);

        // Only the looping flag changes here; the loop crossfade set when playback started is left
        // as it was.
        entry.AudioPlayer.IsLooping = loop;
        entry.Model.IsLooping = loop;
        PlayerStateChanged?.Invoke(this, entry.Model);
        return Task.FromResult(true);
    }

    public async Task StopByTagAsync(string tag)
    {
        // Tags are compared exactly, with case sensitivity. The ids are copied into a list first
        // because StopAsync changes entries while the loop runs.
        var toStop = _players.Values
            .Where(e => e.Model.PlayerTag == tag && e.Model.State != Core.Audio.PlayerState.Stopped)
            .Select(e => e.Model.Id)
            .ToList();

        foreach (var id in toStop)
        {
            await StopAsync(id);
        }
    }

    public async Task StopAllAsync()
    {
        // Works on a snapshot of the keys, so delayed removals cannot disturb the loop. Entries
        // that are already stopped are included, and StopAsync accepts them.
        foreach (var id in _players.Keys.ToList())
        {
            await StopAsync(id);
        }
    }

    public async Task FadeAllAsync(int durationMs, bool stopOnComplete = true)
    {
        // One request object is shared by all players. With the default stopOnComplete of true,
        // every player fades to silence and is then removed.
        var request = new FadeRequest { TargetVolume = 0f, DurationMs = durationMs, StopOnComplete = stopOnComplete };
        foreach (var id in _players.Keys.ToList())
        {
            await FadeAsync(id, request);
        }
    }

    public async Task PauseAllAsync()
    {
        foreach (var id in _players.Keys.ToList())
        {
            // PauseAsync itself skips players that are not Playing or Fading.
            await PauseAsync(id);
        }
    }

    public async Task ResumeAllAsync()
    {
        foreach (var id in _players.Keys.ToList())
        {
            await ResumeAsync(id);
        }
    }

    /// <summary>
    /// Set up multi-channel spatial routing for a player when output is a spatial layout.
    /// Registers one spatial player per local device group of the layout's speakers.
    /// </summary>
    private async Task SetupSpatialRoutingAsync(Guid modelPlayerId, AudioPlayer audioPlayer, Guid outputId)
    {
        if (_spatialRouter == null || _spatialService == null)
        {
            return;
        }

        // The router registration happens first and stays in place even if the output or layout
        // lookup below returns nothing.
        await _spatialRouter.RegisterSpatialPlayerAsync(modelPlayerId, outputId);

        var output = await _spatialService.GetOutputByIdAsync(outputId);
        if (output == null) return;

        var layout = await _spatialService.GetLayoutByIdAsync(output.LayoutId);
        if (layout == null) return;

        if (layout.Speakers.Count == 0)
        {
            // No speakers defined - fall back to stereo
            _audioEngine.RegisterSpatialPlayer(modelPlayerId, audioPlayer, string.Empty, 2, _spatialRouter);
            return;
        }

        var local = layout.Speakers.Where(s => !AudioSinkIds.IsNetworkSinkId(s.DeviceId)).ToList();
        var network = layout.Speakers.Where(s => AudioSinkIds.IsNetworkSinkId(s.DeviceId)).ToList();

        // A layout whose speakers are all network sinks gets the same stereo fallback; its network
        // speakers are handled through the router.
        if (local.Count == 0)
        {
            _audioEngine.RegisterSpatialPlayer(modelPlayerId, audioPlayer, string.Empty, 2, _spatialRouter);
            return;
        }

        // Register a spatial player for each local device group
        foreach (var group in local.GroupBy(s => s.DeviceId ?? string.Empty))
        {
            var deviceId = group.Key;
            // The channel count is the highest channel index plus one, with a floor of 2. Channels
            // {0, 1, 4, 5} give 6. A group whose speakers have no channels falls back to
            // DefaultIfEmpty(1) and ends up with 2.
            var chCount = group.Where(s => s.Channels.Length > 0).SelectMany(s => s.Channels).DefaultIfEmpty(1).Max() + 1;
            chCount = Math.Max(2, chCount);
            _audioEngine.RegisterSpatialPlayer(modelPlayerId, audioPlayer, deviceId, chCount, _spatialRouter);
        }

        // Network speakers are left to the spatial router
    }

    /// <summary>
    /// Update player model from audio player state.
    /// Ensures the UI reflects the actual current state.
    /// </summary>
    private void UpdatePlayerFromAudio(PlayerEntry entry)
    {
        // Apart from SeekAsync, these position and meter values reach the model only through this
        // copy on each read.
        entry.Model.Position = entry.AudioPlayer.Position;
        entry.Model.PeakLevel = entry.AudioPlayer.PeakLevel;
        entry.Model.PeakLevelL = entry.AudioPlayer.PeakLevelL;
        entry.Model.PeakLevelR = entry.AudioPlayer.PeakLevelR;
        entry.Model.RmsLevel = entry.AudioPlayer.RmsLevel;

        // Ensure Duration reflects the actual file duration if it's available
        // but wasn't set initially (e.g. for cartwall hotkeys).
        if (entry.AudioPlayer.Duration > TimeSpan.Zero && entry.Model.Duration != entry.AudioPlayer.Duration)
        {
            entry.Model.Duration = entry.AudioPlayer.Duration;
        }

        var audioState = entry.AudioPlayer.State;
        var modelState = entry.Model.State;

        // Check for natural playback end (audio player stopped but model hasn't updated)
        if (audioState == AudioPlayerState.Stopped && modelState != Core.Audio.PlayerState.Stopped)
        {
            entry.Model.State = Core.Audio.PlayerState.Stopped;
            return;
        }

        // Check for pause state change
        if (audioState == AudioPlayerState.Paused && modelState != Core.Audio.PlayerState.Paused)
        {
            entry.Model.State = Core.Audio.PlayerState.Paused;
            return;
        }

        // Detect fade state from audio player
        if (audioState == AudioPlayerState.Playing)
        {
            if (entry.AudioPlayer.IsFading)
            {
                entry.Model.IsFading = true;
                entry.Model.State = Core.Audio.PlayerState.Fading;
                entry.Model.Volume = entry.AudioPlayer.CurrentVolume;
            }
            else if (entry.Model.IsFading || modelState == Core.Audio.PlayerState.Fading)
            {
                entry.Model.IsFading = false;
                entry.Model.State = Core.Audio.PlayerState.Playing;
                entry.Model.Volume = entry.AudioPlayer.Volume;
            }
            else if (modelState != Core.Audio.PlayerState.Playing)
            {
                entry.Model.State = Core.Audio.PlayerState.Playing;
            }
        }
    }

    /// <summary>
    /// Ties one model to its engine player for a single play. MutedVolume holds the volume from
    /// before SetMutedAsync muted the player, and is cleared when it is unmuted.
    /// </summary>
    private sealed class PlayerEntry
    {
        public Player Model { get; }
        public AudioPlayer AudioPlayer { get; }
        public float? MutedVolume { get; set; }

        public PlayerEntry(Player model, AudioPlayer audioPlayer)
        {
            Model = model;
            AudioPlayer = audioPlayer;
        }
    }
}
