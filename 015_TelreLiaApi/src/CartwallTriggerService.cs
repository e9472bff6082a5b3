using TelreLia.Core.Audio;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api;

/// <summary>
/// Plays cartwall buttons: a press (down) or release (up) of a tile acts on its player as the
/// button's trigger mode says. OneShot and Loop restart on each press; Toggle and LoopToggle stop
/// a playing tile and start a stopped one; Momentary plays while held and stops on release.
/// </summary>
public sealed class CartwallTriggerService
{
    private readonly CartwallStore _store;
    private readonly IPlayerService _players;

    public CartwallTriggerService(CartwallStore store, IPlayerService players)
    {
        _store = store;
        _players = players;
    }

    /// <summary>
    /// Presses (<paramref name="action"/> "down") or releases ("up") a tile, named by its button
    /// id or by "row,col". Null when the page or tile is unknown; ArgumentException for another
    /// action or a tile without a file.
    /// </summary>
    public async Task<CartwallTriggerResult?> TriggerAsync(Guid pageId, string tile, string action)
    {
        var isDown = string.Equals(action, "down", StringComparison.OrdinalIgnoreCase);
        if (!isDown && !string.Equals(action, "up", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Unknown cartwall action '{action}' (down or up).", nameof(action));

        var page = await _store.GetAsync(pageId);
        var button = page is null ? null : FindButton(page, tile);
        if (button is null) return null;

        var config = button.Config;
        var mode = ModeOf(config);
        if (!isDown)
        {
            if (mode != TriggerMode.Momentary) return new CartwallTriggerResult(button.Id, "none", null);
            await StopButtonAsync(button, config);
            return new CartwallTriggerResult(button.Id, "stopped", null);
        }

        if (mode is TriggerMode.Toggle or TriggerMode.LoopToggle && IsPlaying(button))
        {
            await StopButtonAsync(button, config);
            return new CartwallTriggerResult(button.Id, "stopped", null);
        }

        var player = await PlayButtonAsync(button, config, mode, null);
        return new CartwallTriggerResult(button.Id, "played", player);
    }

    /// <summary>
    /// Starts a tile (button id or "row,col") as a press would, whatever its mode; a playing tile
    /// restarts. <paramref name="initialVolume"/> null keeps the tile's volume. Null when the page
    /// or tile is unknown.
    /// </summary>
    public async Task<Player?> PlayAsync(string pageId, string tileId, float? initialVolume = null)
    {
        var button = await FindAsync(pageId, tileId);
        if (button is null) return null;
        var config = button.Config;
        return await PlayButtonAsync(button, config, ModeOf(config), initialVolume);
    }

    /// <summary>Stops a tile's players (fading out when the tile has a fade-out); false when unknown.</summary>
    public async Task<bool> StopAsync(string pageId, string tileId)
    {
        var button = await FindAsync(pageId, tileId);
        if (button is null) return false;
        await StopButtonAsync(button, button.Config);
        return true;
    }

    /// <summary>True while a player of the tile is live; false for an unknown page or tile.</summary>
    public bool IsTilePlaying(string pageId, string tileId)
    {
        var button = FindAsync(pageId, tileId).GetAwaiter().GetResult();
        return button is not null && IsPlaying(button);
    }

    /// <summary>True while a player carrying the button's tag is live.</summary>
    public bool IsPlaying(CartwallButton button)
    {
        var tag = TagOf(button, button.Config);
        return _players.GetActivePlayers().Any(p => p.PlayerTag == tag);
    }

    /// <summary>
    /// The button at "row,col" or with the given id on <paramref name="page"/>; null when none.
    /// </summary>
    public static CartwallButton? FindButton(CartwallPage page, string tile)
    {
        if (string.IsNullOrWhiteSpace(tile)) return null;
        if (Guid.TryParse(tile.Trim(), out var buttonId))
            return page.Buttons.FirstOrDefault(b => b.Id == buttonId);

        var parts = tile.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length == 2 && int.TryParse(parts[0], out var row) && int.TryParse(parts[1], out var col))
            return page.Buttons.FirstOrDefault(b => b.Row == row && b.Column == col);
        return null;
    }

    /// <summary>The player tag of a button: its configured PlayerTag, else "cartwall:{button id}".</summary>
    public static string TagOf(CartwallButton button, ButtonConfig config) =>
        string.IsNullOrWhiteSpace(config.PlayerTag) ? $"cartwall:{button.Id}" : config.PlayerTag;

    private async Task<CartwallButton?> FindAsync(string pageId, string tileId)
    {
        if (!Guid.TryParse(pageId, out var id)) return null;
        var page = await _store.GetAsync(id);
        return page is null ? null : FindButton(page, tileId);
    }

    private async Task<Player> PlayButtonAsync(CartwallButton button, ButtonConfig config, TriggerMode mode, float? volume)
    {
        if (button.AudioFileId is not { } fileId)
            throw new ArgumentException($"Cartwall tile {button.Row},{button.Column} has no audio file.");

        var loop = mode is TriggerMode.Loop or TriggerMode.LoopToggle;
        return await _players.PlayAsync(new PlayRequest
        {
            AudioFileId = fileId,
            Volume = volume ?? config.Volume,
            Loop = loop,
            LoopOverlapCrossfadeMs = config.LoopOverlapCrossfadeMs,
            InPoint = config.InPointMs is { } inMs ? TimeSpan.FromMilliseconds(inMs) : null,
            OutPoint = config.OutPointMs is { } outMs ? TimeSpan.FromMilliseconds(outMs) : null,
            FadeInMs = config.FadeInMs,
            FadeOutMs = config.FadeOutMs,
            PlayerTag = TagOf(button, config),
            // A new press replaces the tile's running player, which gives the restart.
            StopExistingWithSameTag = true,
            OutputSinkId = string.IsNullOrWhiteSpace(config.OutputSinkId) ? null : config.OutputSinkId,
        });
    }

    private async Task StopButtonAsync(CartwallButton button, ButtonConfig config)
    {
        var tag = TagOf(button, config);
        if (config.FadeOutMs <= 0)
        {
            await _players.StopByTagAsync(tag);
            return;
        }

        var fade = new FadeRequest { TargetVolume = 0f, DurationMs = config.FadeOutMs, StopOnComplete = true };
        foreach (var player in _players.GetActivePlayers().Where(p => p.PlayerTag == tag).ToList())
            await _players.FadeAsync(player.Id, fade);
    }

    /// <summary>Trigger mode of a config, read like CartwallModeBadges (case, '_' and '-' ignored); OneShot when unknown.</summary>
    private static TriggerMode ModeOf(ButtonConfig config)
    {
        var normalized = (config.TriggerMode ?? "").Replace("_", "").Replace("-", "");
        return Enum.TryParse<TriggerMode>(normalized, ignoreCase: true, out var mode) && Enum.IsDefined(mode)
            ? mode
            : TriggerMode.OneShot;
    }
}
