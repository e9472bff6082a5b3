using System.Collections.Concurrent;

namespace TelreLia.Io.Audio;

/// <summary>
/// The network sinks currently known to the process, keyed by <see cref="IAudioSink.Id"/>.
/// </summary>
public sealed class AudioSinkRegistry
{
    private readonly ConcurrentDictionary<string, IAudioSink> _sinks = new(StringComparer.Ordinal);

    /// <summary>Adds or replaces <paramref name="sink"/> under its id.</summary>
    public void Register(IAudioSink sink) => _sinks[sink.Id] = sink;

    /// <summary>Removes the sink with <paramref name="id"/>; returns false when none was registered.</summary>
    public bool Unregister(string id) => _sinks.TryRemove(id, out _);

    /// <summary>The sink with <paramref name="id"/>, or null.</summary>
    public IAudioSink? Get(string id) => _sinks.TryGetValue(id, out var sink) ? sink : null;

    /// <summary>Snapshot of all registered sinks.</summary>
    public IReadOnlyList<IAudioSink> All => _sinks.Values.ToList();
}
