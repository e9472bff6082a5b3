using TelreLia.Core.Audio;

namespace TelreLia.Io.Audio.Services;

/// <summary>Cue playback: starts, controls and tracks the players of the show.</summary>
public interface IPlayerService
{
    /// <summary>Raised after a player has started.</summary>
    event EventHandler<Player>? PlayerStarted;

    /// <summary>Raised when a player stops (by request or at its end).</summary>
    event EventHandler<Player>? PlayerStopped;

    /// <summary>Raised when a player's state, volume, loop or mute changes.</summary>
    event EventHandler<Player>? PlayerStateChanged;

    /// <summary>Raised after a player has been seeked.</summary>
    event EventHandler<Player>? PlayerSeeked;

    /// <summary>Raised after the master volume or mute changed.</summary>
    event EventHandler? MasterChanged;

    /// <summary>Master volume (0..1) of every output.</summary>
    float MasterVolume { get; set; }

    /// <summary>Mutes every output without losing the volume.</summary>
    bool MasterMuted { get; set; }

    /// <summary>Players that have not stopped.</summary>
    IEnumerable<Player> GetActivePlayers();

    /// <summary>The player with <paramref name="id"/>, or null.</summary>
    Player? GetPlayer(Guid id);

    /// <summary>Players matching a friendly id, a player id or a tag.</summary>
    IReadOnlyList<Player> ResolvePlayers(string? idOrTagOrFriendlyId);

    /// <summary>Starts a player; on failure the returned player is in the Error state.</summary>
    Task<Player> PlayAsync(PlayRequest request);

    /// <summary>Stops a player.</summary>
    Task<bool> StopAsync(Guid id);

    /// <summary>Pauses a playing or fading player.</summary>
    Task<bool> PauseAsync(Guid id);

    /// <summary>Resumes a paused player.</summary>
    Task<bool> ResumeAsync(Guid id);

    /// <summary>Moves a player to <paramref name="position"/>.</summary>
    Task<bool> SeekAsync(Guid id, TimeSpan position);

    /// <summary>Sets a player's volume (0..1).</summary>
    Task<bool> SetVolumeAsync(Guid id, float volume);

    /// <summary>Mutes or unmutes a player.</summary>
    Task<bool> SetMutedAsync(Guid id, bool muted);

    /// <summary>Fades a player to a target volume, optionally stopping it at the end.</summary>
    Task<bool> FadeAsync(Guid id, FadeRequest request);

    /// <summary>Turns looping on or off.</summary>
    Task<bool> SetLoopAsync(Guid id, bool loop);

    /// <summary>Stops every player carrying <paramref name="tag"/>.</summary>
    Task StopByTagAsync(string tag);

    /// <summary>Stops every player.</summary>
    Task StopAllAsync();

    /// <summary>Fades every player to silence.</summary>
    Task FadeAllAsync(int durationMs, bool stopOnComplete = true);

    /// <summary>Pauses every player.</summary>
    Task PauseAllAsync();

    /// <summary>Resumes every paused player.</summary>
    Task ResumeAllAsync();
}
