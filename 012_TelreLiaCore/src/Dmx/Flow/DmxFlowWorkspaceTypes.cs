using System.Text.Json.Serialization;

namespace TelreLia.Core.Dmx.Flow;

/// <summary>
/// Stored by name in workspace files; renaming a member breaks saved flows.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DmxFlowNodeType
{
    UniverseInput,
    OutputSink,
    UniverseMerge,
    UniversePartialMerge,
    UniverseVariableBlendMerge,
    UniverseDataLossFallback,
    Switch,
    ManualUniverseSwitcher,
    Script,
    DmxTrigger,
    SendOsc,
    MapToAudioVolume,
    CartwallTileTrigger,
    /// <summary>
    /// Control-plane source node: emits the gamepad button state reported by a
    /// EvlaVelTouch device so DMX outputs can route it.
    /// </summary>
    GamepadData,
    /// <summary>
    /// Control-plane source node: emits the accelerometer readings reported by a
    /// EvlaVelTouch device, so DMX outputs can route the device's motion state the same way
    /// <see cref="GamepadData" /> routes button state.
    /// </summary>
    AccelerometerData
}

/// <summary>
/// Ports connect only when data types match: whole universes, control values, or trigger signals.
/// </summary>
public enum DmxFlowPortDataType
{
    Universe,
    Control,
    Signal
}

public enum DmxFlowPortDirection
{
    Input,
    Output
}

/// <summary>
/// Playback hook the <see cref="CartwallTileTriggerNode"/> uses
/// to start/stop, and check, a Cartwall tile that's configured for DMX play/stop control.
/// Implemented by the Cartwall feature (Web) so Core stays free of any Cartwall-specific
/// references; the node holds no player of its own.
/// </summary>
public interface IDmxFlowCartwallController
{
    /// <summary>
    /// initialVolume null keeps the tile's configured volume.
    /// </summary>
    void PlayTile(string pageId, string tileId, float? initialVolume = null);
    void StopTile(string pageId, string tileId);
    bool IsTilePlaying(string pageId, string tileId);
}

/// <summary>
/// Sink the <see cref="SendOscNode"/> uses to transmit one
/// OSC message when its trigger input edge-transitions to active. Implemented by the Web
/// module (OscModule's UDP client, reusing the same OscMessage/OscValue model and
/// OscCodec) so Core stays free of any socket/OSC-library references, following the
/// IDmxFlowCartwallController/IDmxFlowAudioVolumeController pattern. A transmit failure is
/// logged by the implementation and never propagates into flow evaluation - a logical node
/// never crashes evaluation.
/// </summary>
public interface IDmxFlowOscSender
{
    /// <summary>
    /// Failures are logged by the implementation and never thrown into flow evaluation.
    /// </summary>
    Task SendAsync(string host, int port, string address, object?[] args, CancellationToken ct = default);
}

/// <summary>
/// Master volume hook the <see cref="MapToAudioVolumeNode"/> uses
/// to drive the device master volume from its control input, clamped 0.0-1.0. Implemented by
/// the Web host (PortAudioAudioEndpoint.ApplyMasterVolume, which handles both plugin-owned
/// and exclusive-mode backends and silently no-ops when neither is active), so Core stays
/// free of any audio-device references. Following the
/// IDmxFlowCartwallController/IDmxFlowOscSender pattern.
/// </summary>
public interface IDmxFlowAudioVolumeController
{
    /// <summary>Sets the Mixer's master volume, clamped to 0.0-1.0.</summary>
    void SetMasterVolume(float volume);

    /// <summary>Sets one Mixer input's fader gain - the value the Mixer's own sources drawer
    /// renders on that input's fader - clamped to the same 0.0-2.0 range the Mixer's per-input
    /// gain uses. A no-op when no live output endpoint is bound to <paramref name="endpointId"/>,
    /// so a flow routed at an input
    /// that isn't bound keeps loading cleanly.</summary>
    void SetMixerVolume(string endpointId, float volume);

    /// <summary>Sets the current gain of every Mixer input currently assigned
    /// <paramref name="groupTag"/> (its own GroupTags list includes it) to <paramref name="volume"/>,
    /// clamped to the same 0.0-2.0 range as <see cref="SetMixerVolume"/> - one flow write to a single
    /// shared DMX control fans out to every input in the group.
    /// A no-op when no live output endpoint currently carries
    /// <paramref name="groupTag"/>.</summary>
    void SetGroupTagVolume(string groupTag, float volume);
}
