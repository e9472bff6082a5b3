using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// Owns available Sonos sinks. The runtime side of "Endpoints → Sonos";
/// the per-sink wrapper is <see cref="SonosEndpoint"/>.
///
/// <para>
/// Each sink:
/// 1. Looks up a <see cref="NetworkSpeaker"/> by its provider-prefixed id in
///    the shared <see cref="NetworkSpeakerService"/> cache.
/// 2. Holds a continuous stream connection to the speaker.
/// </para>
/// </summary>
public sealed class SonosSinkService
{
    private readonly NetworkSpeakerService _speakers;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<SonosSinkService> _logger;
    private readonly AudioEngine _engine;
    /// <summary>
    /// Keyed by the provider-prefixed speaker id, the same key used by the speaker cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, SonosStreamSink> _sinks = new();

    public SonosSinkService(
        NetworkSpeakerService speakers,
        AudioEngine engine,
        IHttpClientFactory httpFactory,
        ILogger<SonosSinkService> logger)
    {
        _speakers = speakers;
        _engine = engine;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    /// <summary>Public access to the engine the sinks are wired to.</summary>
    public AudioEngine Engine => _engine;

    /// <summary>All currently-active sinks, mostly for diagnostics + tests.</summary>
    public IReadOnlyCollection<SonosStreamSink> All => _sinks.Values.ToList();

    public bool TryGet(string speakerId, out SonosStreamSink? sink) =>
        _sinks.TryGetValue(speakerId, out sink);

    /// <summary>
    /// Bring up a sink for a single Sonos speaker. Idempotent (a second call
    /// with the same id returns the existing running sink). Throws
    /// <see cref="KeyNotFoundException"/> when the speaker id isn't in the
    /// discovery cache.
    /// </summary>
    public async Task<SonosStreamSink> EnableAsync(string speakerId, CancellationToken ct)
    {
        // Only a running sink is reused. A stopped sink under the same id is replaced by a new
        // one.
        if (_sinks.TryGetValue(speakerId, out var existing) && existing.IsRunning)
        {
            return existing; // idempotent
        }

        if (!_speakers.TryGet(speakerId, out var speaker))
        {
            throw new KeyNotFoundException(
                $"Speaker '{speakerId}' not in the discovery cache. Run a network-speakers scan first.");
        }

        var soap = new SonosSoapClient(_httpFactory.CreateClient("sonos"));
        var sink = new SonosStreamSink(speaker, _speakers.PublicBaseUrl, soap, _logger);
        // The sink is stored before it is started, as the speaker may fetch the stream as soon as
        // it is told to play. A sink that fails to start is removed again.
        // The indexer overwrites any stale entry for this id.
        _sinks[speakerId] = sink;
        try
        {
            await sink.StartAsync(ct);
        }
        catch
        {
            _sinks.TryRemove(new KeyValuePair<string, SonosStreamSink>(speakerId, sink));
            throw;
        }
        return sink;
    }

    /// <summary>Tear down the sink for a speaker. No-op if not present.</summary>
    public async Task DisableAsync(string speakerId, CancellationToken ct)
    {
        // The sink is removed first, so lookups stop seeing it while it shuts down.
        if (_sinks.TryRemove(speakerId, out var sink))
        {
            await sink.StopAsync(ct);
        }
    }

    /// <summary>
    /// Reset the connection state of the speaker's sink, if one exists, and
    /// make sure a running sink is in place for it.
    /// </summary>
    public async Task<SonosStreamSink> ForceReconnectAsync(string speakerId, CancellationToken ct)
    {
        // Clear the connection state on the existing sink. EnableAsync then returns it if it is
        // still running, or builds a fresh one.
        if (_sinks.TryGetValue(speakerId, out var sink))
        {
            sink.ResetConnectionState();
        }
        return await EnableAsync(speakerId, ct);
    }
}
