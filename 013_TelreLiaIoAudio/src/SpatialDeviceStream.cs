/*
 * Mixes spatially placed players into one PortAudio output stream per device. AddPlayer and
 * RemovePlayer change a concurrent map while the audio callback reads it. Each callback renders
 * every playing player to stereo, averages it to mono and adds it to the channels of each speaker
 * on this device, scaled by that speaker's level in the router. The sum is scaled by master volume
 * (zero when muted), soft-clipped and copied to PortAudio's buffer.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using PortAudioSharp;

namespace TelreLia.Io.Audio;

/// <summary>
/// One multi-channel PortAudio output stream per local device used by spatial layouts. Each
/// callback pulls the registered players, folds them to mono and adds them to the channels of
/// every speaker on this device at the gain the <see cref="SpatialAudioRouter"/> computed.
/// </summary>
public sealed class SpatialDeviceStream : IDisposable
{
    private readonly string _deviceId;
    private readonly int _deviceIndex;
    private readonly int _channels;
    private readonly SpatialAudioRouter _router;
    private readonly AudioEngine _engine;
    private readonly ILogger _logger;

    /// <summary>Audio player id → model player id (the key the router uses).</summary>
    private readonly ConcurrentDictionary<Guid, (Guid ModelPlayerId, AudioPlayer Player)> _players = new();
    /// <summary>
    /// Serializes Start and Dispose over _stream and _disposed; the audio callback does not take
    /// this lock.
    /// </summary>
    private readonly object _streamLock = new();
    private PortAudioSharp.Stream? _stream;
    /// <summary>
    /// Scratch buffers reused across callbacks. Only the callback touches them, and it grows them
    /// when a block needs more room.
    /// </summary>
    private float[] _mix = [];
    private float[] _stereo = [];
    private float[] _mono = [];
    private bool _disposed;

    public SpatialDeviceStream(string deviceId, int deviceIndex, int channels, SpatialAudioRouter router, AudioEngine engine, ILogger logger)
    {
        _deviceId = deviceId;
        _deviceIndex = deviceIndex;
        // A channel count below one is raised to one.
        _channels = Math.Max(1, channels);
        _router = router;
        _engine = engine;
        _logger = logger;
    }

    /// <summary>Opens and starts the device stream; failures are logged and leave the stream closed.</summary>
    public void Start()
    {
        lock (_streamLock)
        {
            // Does nothing if already open or disposed, so a disposed instance never reopens and
            // repeated Start calls are harmless.
            if (_stream is not null || _disposed) return;
            try
            {
                var info = PortAudio.GetDeviceInfo(_deviceIndex);
                // Opens the requested channel count capped at the device's maximum output
                // channels, never below one. For example, 8 requested on a 2-channel device opens
                // 2.
                var outParams = new StreamParameters
                {
                    device = _deviceIndex,
                    channelCount = Math.Min(_channels, Math.Max(1, info.maxOutputChannels)),
                    sampleFormat = SampleFormat.Float32,
                    suggestedLatency = info.defaultLowOutputLatency,
                };
                _stream = new PortAudioSharp.Stream(
                    inParams: null,
                    outParams: outParams,
                    sampleRate: AudioEngine.SampleRate,
                    framesPerBuffer: (uint)_engine.FramesPerBuffer,
                    streamFlags: StreamFlags.ClipOff,
                    callback: (input, output, frameCount, ref timeInfo, statusFlags, userData)
                        => Callback(output, frameCount, outParams.channelCount),
                    userData: IntPtr.Zero);
                _stream.Start();
                _logger.LogInformation("Spatial stream opened on {Device} (index {Index}, {Channels} ch)",
                    _deviceId, _deviceIndex, outParams.channelCount);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Spatial stream on {Device} (index {Index}) failed to open", _deviceId, _deviceIndex);
                // Drops a half-built stream so a later Start can try again.
                PortAudioStreams.SafeDispose(_stream);
                _stream = null;
            }
        }
    }

    /// <summary>Adds a player to this device's mix; <paramref name="modelPlayerId"/> is its key in the router.</summary>
    public void AddPlayer(Guid modelPlayerId, AudioPlayer audioPlayer)
        => _players[audioPlayer.Id] = (modelPlayerId, audioPlayer);

    /// <summary>Removes the player with engine id <paramref name="audioPlayerId"/>.</summary>
    public void RemovePlayer(Guid audioPlayerId) => _players.TryRemove(audioPlayerId, out _);

    private StreamCallbackResult Callback(IntPtr output, uint frameCount, int channels)
    {
        var frames = (int)frameCount;
        var total = frames * channels;
        try
        {
            if (_mix.Length < total) _mix = new float[total];
            if (_stereo.Length < frames * 2) _stereo = new float[frames * 2];
            if (_mono.Length < frames) _mono = new float[frames];
            // Only the first total samples are cleared and sent; any extra length left from a
            // larger earlier block is ignored.
            Array.Clear(_mix, 0, total);

            foreach (var (modelPlayerId, player) in _players.Values)
            {
                if (player.State != AudioPlayerState.Playing) continue;
                // A player with no state in the router is skipped, so it stays silent until the
                // router knows its model player id.
                if (_router.GetPlayerState(modelPlayerId) is not { } state) continue;

                Array.Clear(_stereo, 0, frames * 2);
                player.FillBuffer(_stereo, 0, frames * 2);
                for (var f = 0; f < frames; f++)
                    _mono[f] = (_stereo[f * 2] + _stereo[f * 2 + 1]) * 0.5f;

                var levels = state.Levels;
                foreach (var (speakerId, speaker) in state.SpeakerInfo)
                {
                    if (!string.Equals(speaker.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Speakers on other devices, speakers with no level, and levels below 0.0001
                    // add nothing.
                    if (!levels.TryGetValue(speakerId, out var level) || level < 0.0001) continue;
                    var gain = (float)level;
                    foreach (var ch in speaker.Channels)
                    {
                        // Channel indices outside the opened stream are skipped; a speaker on
                        // channel 5 of a 2-channel stream contributes nothing.
                        if (ch < 0 || ch >= channels) continue;
                        for (var f = 0; f < frames; f++)
                            _mix[f * channels + ch] += _mono[f] * gain;
                    }
                }
            }

            // Master volume is applied once to the summed mix, then each sample is soft-clipped.
            var master = _engine.MasterMuted ? 0f : _engine.MasterVolume;
            for (var i = 0; i < total; i++)
                _mix[i] = AudioEngine.SoftClip(_mix[i] * master);
            Marshal.Copy(_mix, 0, output, total);
        }
        catch
        {
            // A failed block plays silence; the stream keeps running.
            Marshal.Copy(new float[total], 0, output, total);
        }

        // Continue is returned even after a failed block, so PortAudio keeps calling back.
        return StreamCallbackResult.Continue;
    }

    public void Dispose()
    {
        lock (_streamLock)
        {
            if (_disposed) return;
            _disposed = true;
            // The stream is stopped and released under the lock; the player map is cleared
            // afterwards, outside it.
            PortAudioStreams.SafeStopAndDispose(_stream);
            _stream = null;
        }
        _players.Clear();
    }
}
