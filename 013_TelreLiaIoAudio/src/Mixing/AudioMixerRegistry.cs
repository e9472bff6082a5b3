using System.Collections.Concurrent;
using TelreLia.Io.Audio.Abstractions;

namespace TelreLia.Io.Audio.Mixing;

/// <summary>
/// Central registry of named mixers / busses. Each bus is an independent
/// mixing path that can be routed to a different output endpoint than other
/// busses — e.g. <c>program-mix</c> to the speakers and <c>record-mix</c> to a
/// virtual loopback that Audacity can capture from.
/// </summary>
public sealed class AudioMixerRegistry : IAudioMixerRegistry
{
    /// <summary>
    /// Keyed by endpoint id; the first call's format and device win for that id.
    /// </summary>
    private readonly ConcurrentDictionary<string, AudioMixer> _mixers = new();
    private readonly AudioEngineOptions _options;
    private AudioEngine? _audioEngine;

    public AudioMixerRegistry(AudioEngineOptions? options = null)
    {
        _options = options ?? AudioEngineOptions.Default;
    }

    public void BindAudioEngine(AudioEngine engine)
    {
        // Set before binding so mixers made from here on get the engine in their factory.
        _audioEngine = engine;
        engine.BindMixerRegistry(this);
        // Mixers created earlier are bound now.
        foreach (var mixer in _mixers.Values)
            mixer.BindAudioEngine(engine);
    }

    public IAudioMixer GetOrCreate(string endpointId, AudioFormat format, string? preferredDeviceName = null, string? preferredDeviceId = null)
    {
        // GetOrAdd may run this factory more than once under contention; extra mixers are dropped
        // without Dispose, which is cheap since none has started playback.
        return _mixers.GetOrAdd(endpointId, id =>
        {
            var mixer = new AudioMixer(id, format, preferredDeviceName, preferredDeviceId, _options);
            if (_audioEngine is not null) mixer.BindAudioEngine(_audioEngine);
            return mixer;
        });
    }

    public IAudioMixer? Get(string endpointId)
        => _mixers.TryGetValue(endpointId, out var m) ? m : null;

    /// <summary>
    /// Snapshot copy of the mixers at call time.
    /// </summary>
    public IReadOnlyList<IAudioMixer> All => _mixers.Values.ToList<IAudioMixer>().AsReadOnly();
}
