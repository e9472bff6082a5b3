using System.Collections.Concurrent;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api;

/// <summary>
/// Plays playlists item after item: when an item's player reaches its end by itself the next item
/// starts, and after the last item the playlist stops. One player per playlist, tagged
/// "playlist:{id}"; starting an item replaces the one playing.
/// </summary>
public sealed class PlaylistPlaybackService
{
    private readonly PlaylistStore _store;
    private readonly IPlayerService _players;
    private readonly ConcurrentDictionary<Guid, Position> _positions = new();

    public PlaylistPlaybackService(PlaylistStore store, IPlayerService players)
    {
        _store = store;
        _players = players;
        _players.PlayerStopped += OnPlayerStopped;
    }

    /// <summary>The player tag of a playlist's player.</summary>
    public static string TagOf(Guid playlistId) => $"playlist:{playlistId}";

    /// <summary>
    /// Starts a playlist (Guid, number or "PL{n}") at its first item. Null for an unknown
    /// playlist; ArgumentException for an empty one.
    /// </summary>
    public Task<PlaylistPlaybackState?> StartAsync(string playlist) =>
        MoveAsync(playlist, (_, _) => 0);

    /// <summary>Starts the item after the current one (the first when none). Null for an unknown playlist.</summary>
    public Task<PlaylistPlaybackState?> NextAsync(string playlist) =>
        MoveAsync(playlist, (p, count) => Math.Min(p.Index + 1, count - 1));

    /// <summary>Starts the item before the current one (the first at the start). Null for an unknown playlist.</summary>
    public Task<PlaylistPlaybackState?> PrevAsync(string playlist) =>
        MoveAsync(playlist, (p, _) => Math.Max(p.Index - 1, 0));

    /// <summary>
    /// Starts the item <paramref name="itemId"/> of a playlist. Null for an unknown playlist or
    /// item.
    /// </summary>
    public async Task<PlaylistPlaybackState?> PlayItemAsync(string playlist, Guid itemId)
    {
        var list = await _store.FindAsync(playlist);
        var index = list?.Items.FindIndex(i => i.Id == itemId) ?? -1;
        if (list is null || index < 0) return null;
        return await PlayIndexAsync(list, index);
    }

    /// <summary>Stops a playlist's player. Null for an unknown playlist.</summary>
    public async Task<PlaylistPlaybackState?> StopAsync(string playlist)
    {
        var list = await _store.FindAsync(playlist);
        if (list is null) return null;
        var position = _positions.GetOrAdd(list.Id, _ => new Position());
        lock (position) position.PlayerId = null;
        await _players.StopByTagAsync(TagOf(list.Id));
        return StateOf(list.Id, position);
    }

    /// <summary>The playback state of a playlist. Null for an unknown playlist.</summary>
    public async Task<PlaylistPlaybackState?> GetStateAsync(string playlist)
    {
        var list = await _store.FindAsync(playlist);
        if (list is null) return null;
        return StateOf(list.Id, _positions.GetOrAdd(list.Id, _ => new Position()));
    }

    private async Task<PlaylistPlaybackState?> MoveAsync(string playlist, Func<Position, int, int> target)
    {
        var list = await _store.FindAsync(playlist);
        if (list is null) return null;
        if (list.Items.Count == 0) throw new ArgumentException($"Playlist '{list.Name}' has no items.");
        var position = _positions.GetOrAdd(list.Id, _ => new Position());
        int index;
        lock (position) index = target(position, list.Items.Count);
        return await PlayIndexAsync(list, index);
    }

    private async Task<PlaylistPlaybackState> PlayIndexAsync(Playlist list, int index)
    {
        var position = _positions.GetOrAdd(list.Id, _ => new Position());
        var item = list.Items[index];
        lock (position)
        {
            position.Index = index;
            position.ItemId = item.Id;
            position.PlayerId = null;
        }

        var player = await _players.PlayAsync(new PlayRequest
        {
            AudioFileId = item.AudioFileId,
            PlayerTag = TagOf(list.Id),
            StopExistingWithSameTag = true,
        });
        if (player.State == PlayerState.Error)
            throw new ArgumentException(player.ErrorMessage ?? $"Playlist item {index + 1} could not be played.");

        lock (position)
        {
            // A later move may already have taken over the playlist.
            if (position.ItemId == item.Id && position.Index == index) position.PlayerId = player.Id;
        }
        return StateOf(list.Id, position);
    }

    /// <summary>
    /// A playlist's player stopped: when it ended by itself the next item starts (none after the
    /// last).
    /// </summary>
    private void OnPlayerStopped(object? sender, Player player)
    {
        foreach (var (playlistId, position) in _positions)
        {
            int next;
            lock (position)
            {
                if (position.PlayerId != player.Id) continue;
                position.PlayerId = null;
                next = position.Index + 1;
            }
            if (player.EndedNaturally) _ = AdvanceAsync(playlistId, next);
        }
    }

    private async Task AdvanceAsync(Guid playlistId, int next)
    {
        try
        {
            var list = await _store.GetAsync(playlistId);
            if (list is null || next >= list.Items.Count) return;
            await PlayIndexAsync(list, next);
        }
        catch (ArgumentException)
        {
            // An item that cannot play ends the playlist, as after its last item.
        }
    }

    private static PlaylistPlaybackState StateOf(Guid playlistId, Position position)
    {
        lock (position)
            return new PlaylistPlaybackState(playlistId, position.PlayerId is not null, position.Index, position.ItemId, position.PlayerId);
    }

    private sealed class Position
    {
        public int Index { get; set; } = -1;
        public Guid? ItemId { get; set; }
        public Guid? PlayerId { get; set; }
    }
}
