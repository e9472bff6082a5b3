using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using TelreLia.Api.Hubs;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api.Audio;

/// <summary>
/// Sends audio meters to the show hub: taps every capture endpoint in the registry and, on a short
/// timer, pushes the per-channel peaks each input reached since the last push together with the
/// levels of the live players. Nothing is sent while there are neither inputs nor players, after
/// one last empty push.
/// </summary>
public sealed class AudioMeterBroadcastService : EndpointRegistryFollower<IAudioCaptureEndpoint>, IHostedService, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

    private readonly IPlayerService _players;
    private readonly ShowHubNotifier _notifier;
    private readonly ConcurrentDictionary<string, InputMeter> _inputs = new();
    private Timer? _timer;
    private bool _sentEmpty = true;
    private int _sending;

    public AudioMeterBroadcastService(IEndpointRegistry registry, IPlayerService players, ShowHubNotifier notifier)
        : base(registry)
    {
        _players = players;
        _notifier = notifier;
    }

    /// <inheritdoc />
    protected override IEnumerable<string> AttachedIds => _inputs.Keys;

    /// <summary>Starts following the capture endpoints and the push timer.</summary>
    async Task IHostedService.StartAsync(CancellationToken cancellationToken)
    {
        await StartAsync(cancellationToken);
        _timer = new Timer(_ => _ = PushAsync(), null, Interval, Interval);
    }

    /// <summary>Stops the push timer and removes every tap.</summary>
    async Task IHostedService.StopAsync(CancellationToken cancellationToken)
    {
        _timer?.Dispose();
        _timer = null;
        await StopAsync(cancellationToken);
    }

    /// <inheritdoc />
    protected override void Attach(IAudioCaptureEndpoint endpoint)
    {
        var meter = new InputMeter(endpoint);
        meter.Tap = endpoint.AddTap(meter.Take);
        if (_inputs.TryRemove(endpoint.Id, out var replaced)) replaced.Tap?.Dispose();
        _inputs[endpoint.Id] = meter;
    }

    /// <inheritdoc />
    protected override void Detach(string endpointId)
    {
        if (_inputs.TryRemove(endpointId, out var meter)) meter.Tap?.Dispose();
    }

    private async Task PushAsync()
    {
        // A push still in flight makes the tick skip rather than pile up.
        if (Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            var inputs = _inputs.Values.Select(m => m.Read()).ToList();
            var players = _players.GetActivePlayers().Select(p => new
            {
                id = p.Id,
                friendlyId = p.FriendlyId,
                peak = p.PeakLevel,
                peakL = p.PeakLevelL,
                peakR = p.PeakLevelR,
                rms = p.RmsLevel,
            }).ToList();

            var empty = inputs.Count == 0 && players.Count == 0;
            if (empty && _sentEmpty) return;
            _sentEmpty = empty;
            await _notifier.NotifyMetersAsync(new { inputs, players });
        }
        catch
        {
            // A failed push (e.g. during shutdown) is dropped; the next tick sends fresh levels.
        }
        finally
        {
            Volatile.Write(ref _sending, 0);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        foreach (var meter in _inputs.Values) meter.Tap?.Dispose();
        _inputs.Clear();
    }

    /// <summary>Holds the per-channel peaks of one input since the last read.</summary>
    private sealed class InputMeter
    {
        private readonly IAudioCaptureEndpoint _endpoint;
        private readonly object _lock = new();
        private float[] _peaks;

        public InputMeter(IAudioCaptureEndpoint endpoint)
        {
            _endpoint = endpoint;
            _peaks = new float[Math.Max(1, endpoint.Channels)];
        }

        public IDisposable? Tap { get; set; }

        /// <summary>Tap callback: <paramref name="count"/> interleaved samples of the endpoint's channels.</summary>
        public void Take(float[] samples, int count)
        {
            var channels = Math.Max(1, _endpoint.Channels);
            lock (_lock)
            {
                if (_peaks.Length != channels) _peaks = new float[channels];
                for (var i = 0; i < count && i < samples.Length; i++)
                {
                    var level = Math.Abs(samples[i]);
                    var channel = i % channels;
                    if (level > _peaks[channel]) _peaks[channel] = level;
                }
            }
        }

        /// <summary>The peaks since the last read; starts the next period at silence.</summary>
        public object Read()
        {
            float[] peaks;
            lock (_lock)
            {
                peaks = _peaks;
                _peaks = new float[peaks.Length];
            }
            return new
            {
                endpointId = _endpoint.Id,
                name = _endpoint.Name,
                peak = peaks.Length == 0 ? 0f : peaks.Max(),
                channels = peaks,
            };
        }
    }
}
