using Microsoft.AspNetCore.SignalR;
using TelreLia.Core.Audio;
using TelreLia.Core.Intercom;
using TelreLia.Core.Spatial;
using TelreLia.Core.Timecode;
using TelreLia.Io.Audio.Services;
using TelreLia.Io.Intercom;

namespace TelreLia.Api.Hubs;

/// <summary>
/// Pushes show state changes to every client of <see cref="ShowHub"/> and raises
/// <see cref="StateChanged"/> with the same <c>(type, id, data)</c>, which the start mirrors into
/// the cloud tunnel.
/// </summary>
public sealed class ShowHubNotifier : ISpatialPositionNotifier
{
    private readonly IHubContext<ShowHub> _hub;
    private readonly IPlayerService _players;

    public ShowHubNotifier(IHubContext<ShowHub> hub, IPlayerService players)
    {
        _hub = hub;
        _players = players;
    }

    /// <summary>Raised after each push with its type, the id it concerns and its data.</summary>
    public event Action<string, string, object?>? StateChanged;

    /// <summary>
    /// Sends <paramref name="data"/> to all hub clients as the message <paramref name="type"/>
    /// with arguments <c>(id, data)</c>, then raises <see cref="StateChanged"/>.
    /// </summary>
    public Task NotifyAsync(string type, string id, object? data)
    {
        var send = _hub.Clients.All.SendAsync(type, id, data);
        StateChanged?.Invoke(type, id, data);
        return send;
    }

    /// <summary>A slot's timecode moved.</summary>
    public void NotifyTimecodeSlotTicked(TimecodeSlot slot) => _ = NotifyAsync("timecodeSlotTicked", slot.Id, slot);

    /// <summary>A remote-browser slot was occupied or released (<paramref name="occupant"/> null).</summary>
    public void NotifyRemoteBrowserSlotOccupancyChanged(string slotId, RemoteBrowserOccupant? occupant)
        => _ = NotifyAsync("remoteBrowserSlotOccupancyChanged", slotId, occupant);

    /// <summary>The participants of an intercom room.</summary>
    public void NotifyIntercomRosterChanged(string roomName, IReadOnlyList<LiveKitRoomServiceClient.ParticipantInfo> participants)
        => _ = NotifyAsync("intercomRosterChanged", roomName, participants);

    /// <summary>One participant's audio level in an intercom room.</summary>
    public void NotifyIntercomLevelChanged(string roomName, string identity, double level)
        => _ = NotifyAsync("intercomLevelChanged", roomName, new { identity, level });

    /// <summary>An LLM participant's state in an intercom room.</summary>
    public void NotifyIntercomLlmParticipantStateChanged(string roomName, string identity, string state)
        => _ = NotifyAsync("intercomLlmParticipantStateChanged", roomName, new { identity, state });

    /// <summary>A player started.</summary>
    public void NotifyPlayerStarted(Player player) => _ = NotifyAsync("playerStarted", player.Id.ToString(), player);

    /// <summary>A player stopped or changed state.</summary>
    public void NotifyPlayerStopped(Player player) => _ = NotifyAsync("playerStopped", player.Id.ToString(), player);

    /// <summary>Input peaks and player levels of the latest meter period.</summary>
    public Task NotifyMetersAsync(object meters) => NotifyAsync("audioMeters", "audio", meters);

    /// <summary>The master volume changed.</summary>
    public Task NotifyMasterChangedAsync()
        => NotifyAsync("masterChanged", "master", new { volume = _players.MasterVolume });

    /// <inheritdoc />
    public Task NotifyZoneMoved(string zoneId, double x, double y)
        => NotifyAsync("zoneMoved", zoneId, new { x, y });
}
