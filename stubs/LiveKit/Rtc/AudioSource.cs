// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using System.Diagnostics;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>Audio pushed by the application into its published tracks, paced at real time.</summary>
public sealed class AudioSource : IDisposable
{
    private readonly List<LocalAudioTrack> _tracks = [];
    private readonly Stopwatch _clock = new();
    private readonly SemaphoreSlim _captureLock = new(1, 1);
    private double _capturedMs;
    private bool _disposed;

    /// <summary>A source of <paramref name="numChannels"/> channels at <paramref name="sampleRate"/> Hz that lets captures run up to <paramref name="queueSizeMs"/> ahead of real time.</summary>
    public AudioSource(int sampleRate, int numChannels, int queueSizeMs = 1000)
    {
        SampleRate = sampleRate;
        NumChannels = numChannels;
        QueueSizeMs = queueSizeMs;
    }

    /// <summary>Samples per second per channel.</summary>
    public int SampleRate { get; }

    /// <summary>Channel count.</summary>
    public int NumChannels { get; }

    /// <summary>How far captures may run ahead of real time before they wait.</summary>
    public int QueueSizeMs { get; }

    internal void Attach(LocalAudioTrack track)
    {
        lock (_tracks) _tracks.Add(track);
    }

    /// <summary>
    /// Sends a frame on every published track of this source (the samples are copied, so the caller may reuse its
    /// buffer), then waits while the captured audio is more than the queue size ahead of real time.
    /// </summary>
    public async Task CaptureFrameAsync(AudioFrame frame, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LocalAudioTrack[] tracks;
        lock (_tracks) tracks = [.. _tracks];
        var byteCount = Math.Min(frame.DataBytes.Length, frame.SamplesPerChannel * frame.NumChannels * 2);
        var pcm = frame.DataBytes.AsSpan(0, byteCount);
        var sends = new List<Task>();
        foreach (var track in tracks)
        {
            if (track.PublishedIn is { } room && track.Sid is { } sid && track.Enabled)
                sends.Add(room.SendAudioAsync(Wire.EncodeAudio(sid, frame.SampleRate, frame.NumChannels, frame.SamplesPerChannel, pcm), ct));
        }
        await Task.WhenAll(sends);

        await _captureLock.WaitAsync(ct);
        try
        {
            if (!_clock.IsRunning) _clock.Start();
            var now = _clock.Elapsed.TotalMilliseconds;
            // After a gap the queue has drained: count from now rather than letting a burst through.
            if (_capturedMs < now) _capturedMs = now;
            _capturedMs += frame.SampleRate > 0 ? frame.SamplesPerChannel * 1000.0 / frame.SampleRate : 0;
            var ahead = _capturedMs - now - QueueSizeMs;
            if (QueueSizeMs > 0 && ahead > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(ahead), ct);
        }
        finally
        {
            _captureLock.Release();
        }
    }

    /// <summary>Stops the source; later captures fail.</summary>
    public void Dispose()
    {
        _disposed = true;
        lock (_tracks) _tracks.Clear();
    }
}
