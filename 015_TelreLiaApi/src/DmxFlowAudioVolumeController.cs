using TelreLia.Core.Dmx.Flow;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api;

/// <summary>
/// Volume hook of DMX flow MapToAudioVolume nodes: the master target drives the player master
/// volume, the mixer target the master volume of one output's mix bus.
/// </summary>
public sealed class DmxFlowAudioVolumeController : IDmxFlowAudioVolumeController
{
    private readonly IPlayerService _players;
    private readonly IAudioMixerRegistry _mixers;

    public DmxFlowAudioVolumeController(IPlayerService players, IAudioMixerRegistry mixers)
    {
        _players = players;
        _mixers = mixers;
    }

    /// <summary>Sets the player master volume, clamped to 0..1.</summary>
    public void SetMasterVolume(float volume) => _players.MasterVolume = Math.Clamp(volume, 0f, 1f);

    /// <summary>Sets the master volume of the mix bus of <paramref name="endpointId"/>; no bus, no change.</summary>
    public void SetMixerVolume(string endpointId, float volume)
    {
        var mixer = _mixers.Get(endpointId);
        if (mixer is not null) mixer.MasterVolume = volume;
    }

    /// <summary>No mixer input carries group tags, so no input matches and nothing changes.</summary>
    public void SetGroupTagVolume(string groupTag, float volume)
    {
    }
}
