using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio;

/// <summary>
/// A live PCM output (e.g. a voice agent's replies): one streaming <see cref="AudioPlayer"/> in
/// the engine that callers push 48 kHz interleaved stereo into. The sink id routes it like any
/// player; a <c>spatial:{outputId}</c> sink goes through the spatial router.
/// </summary>
public sealed class StreamingAudioOutput : IAsyncDisposable
{
    private readonly AudioEngine _engine;
    private readonly SpatialAudioRouter? _router;
    private readonly ISpatialService? _spatial;
    private readonly ILogger _logger;
    private readonly Guid _spatialPlayerId = Guid.NewGuid();
    private AudioPlayer? _player;
    private bool _spatialRegistered;

    public StreamingAudioOutput(AudioEngine engine, SpatialAudioRouter? router, ISpatialService? spatial, ILogger logger)
    {
        _engine = engine;
        _router = router;
        _spatial = spatial;
        _logger = logger;
    }

    /// <summary>Creates and starts the streaming player on <paramref name="sinkId"/> (null = main output).</summary>
    public async Task StartAsync(string? sinkId)
    {
        if (_player is not null) return;

        var player = _engine.CreateStreamingPlayer();
        player.OutputSinkId = sinkId;
        _player = player;

        if (AudioSinkIds.IsSpatialSinkId(sinkId) && Guid.TryParse(sinkId!["spatial:".Length..], out var outputId))
        {
            await RegisterSpatialAsync(player, outputId);
        }

        player.Play();
        _logger.LogInformation("Streaming audio output started on {Sink}", sinkId ?? AudioSinkIds.Local);
    }

    private async Task RegisterSpatialAsync(AudioPlayer player, Guid outputId)
    {
        if (_router is null || _spatial is null)
        {
            _logger.LogWarning("Spatial sink requested but no spatial router is available; playing on the main output");
            return;
        }

        await _router.RegisterSpatialPlayerAsync(_spatialPlayerId, outputId);
        _spatialRegistered = true;

        var output = await _spatial.GetOutputByIdAsync(outputId);
        var layout = output is null ? null : await _spatial.GetLayoutByIdAsync(output.LayoutId);
        var local = layout?.Speakers.Where(s => !AudioSinkIds.IsNetworkSinkId(s.DeviceId)).ToList() ?? [];
        if (local.Count == 0)
        {
            _engine.RegisterSpatialPlayer(_spatialPlayerId, player, string.Empty, 2, _router);
            return;
        }

        foreach (var group in local.GroupBy(s => s.DeviceId ?? string.Empty))
        {
            var channels = Math.Max(2, group.SelectMany(s => s.Channels).DefaultIfEmpty(1).Max() + 1);
            _engine.RegisterSpatialPlayer(_spatialPlayerId, player, group.Key, channels, _router);
        }
    }

    /// <summary>Queues interleaved stereo samples for playback.</summary>
    public void Push(float[] samples, int offset, int count) => _player?.PushStreamSamples(samples, offset, count);

    /// <summary>Drops everything queued but not yet played (e.g. on barge-in).</summary>
    public void Flush() => _player?.FlushStreamBuffer();

    public ValueTask DisposeAsync()
    {
        var player = _player;
        _player = null;
        if (player is not null)
        {
            if (_spatialRegistered)
            {
                _engine.UnregisterSpatialPlayer(player.Id);
                _router?.UnregisterSpatialPlayer(_spatialPlayerId);
            }

            _engine.RemovePlayer(player.Id);
        }

        return ValueTask.CompletedTask;
    }
}
