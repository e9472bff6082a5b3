using Microsoft.Extensions.Logging;
using TelreLia.Core.Dmx.Flow;

namespace TelreLia.Api;

/// <summary>
/// Cartwall hook of DMX flow CartwallTileTrigger nodes: plays, stops and checks a tile (button id
/// or "row,col") through <see cref="CartwallTriggerService"/>. Play and stop run in the background
/// so flow evaluation never waits on audio; their failures are logged.
/// </summary>
public sealed class DmxFlowCartwallController : IDmxFlowCartwallController
{
    private readonly CartwallTriggerService _cartwall;
    private readonly ILogger<DmxFlowCartwallController> _logger;

    public DmxFlowCartwallController(CartwallTriggerService cartwall, ILogger<DmxFlowCartwallController> logger)
    {
        _cartwall = cartwall;
        _logger = logger;
    }

    /// <summary>Starts the tile; <paramref name="initialVolume"/> null keeps the tile's volume.</summary>
    public void PlayTile(string pageId, string tileId, float? initialVolume = null)
        => _ = RunAsync(pageId, tileId, "play", async () =>
            await _cartwall.PlayAsync(pageId, tileId, initialVolume) is not null);

    /// <summary>Stops the tile's players.</summary>
    public void StopTile(string pageId, string tileId)
        => _ = RunAsync(pageId, tileId, "stop", () => _cartwall.StopAsync(pageId, tileId));

    /// <summary>True while a player of the tile is live.</summary>
    public bool IsTilePlaying(string pageId, string tileId) => _cartwall.IsTilePlaying(pageId, tileId);

    private async Task RunAsync(string pageId, string tileId, string action, Func<Task<bool>> run)
    {
        try
        {
            if (!await run())
                _logger.LogWarning("Flow cartwall {Action}: tile {Tile} on page {Page} not found", action, tileId, pageId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Flow cartwall {Action} of tile {Tile} on page {Page} failed", action, tileId, pageId);
        }
    }
}
