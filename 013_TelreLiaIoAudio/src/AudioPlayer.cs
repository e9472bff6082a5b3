using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreLia.Io.Audio;

/// <summary>
/// A playing instance of an audio file or of an externally pushed live stream. A background
/// decode loop keeps a queue of interleaved stereo chunks filled; the mix engine pulls from it
/// through <see cref="FillBuffer"/>, which applies volume fades, channel routing and metering.
/// Peak levels decay smoothly between blocks; RMS is averaged over roughly 50 ms of audio.
/// </summary>
public class AudioPlayer : IDisposable
{
    /// <summary>
    /// Guards the tempo/pitch processor. Its Tempo/Pitch setters run on the API thread while
    /// Read()/Dispose() run on the decode thread.
    /// </summary>
    private readonly object _processorLock = new();
    /// <summary>
    /// Serialises Play, Pause, Resume, Stop, Seek and FadeTo so state changes and the swap of the
    /// cancellation source do not interleave.
    /// </summary>
    private readonly object _stateLock = new();
    private TempoShiftSampleProvider? _tempoShiftProcessor;
    private float _pitchShiftSemitones = 0;

    /// <summary>
    /// Fade counters and durations are in interleaved samples, two per stereo frame.
    /// </summary>
    private float _fadeStartVolume = 1.0f;
    private double _fadeDurationSamples = 1;
    private double _fadeSamplesElapsed = 0;
    private bool _stopOnFadeComplete = false;
    private float _volume = 1.0f;
    private float _targetVolume = 1.0f;
    /// <summary>
    /// 1.0 means no fade is running; UpdateFade then returns the target volume without touching the
    /// counters.
    /// </summary>
    private double _fadeProgress = 1.0;

    private float _peakDecay;
    private float _peakDecayL;
    private float _peakDecayR;
    private double _rmsAccumulator;
    private int _rmsSampleCount;

    private AudioDecoder? _decoder;
    /// <summary>Second decoder positioned at the loop start while a loop-seam crossfade is running.</summary>
    private AudioDecoder? _overlapDecoder;
    private readonly ConcurrentQueue<float[]> _bufferQueue = new();
    private float[]? _currentBuffer;
    private int _currentBufferPosition = 0;

    private System.Threading.Tasks.Task? _decodingTask;
    private CancellationTokenSource _cts = new();
    private bool _disposed;

    private bool _inLoopCrossfade;
    private int _crossfadeTotalSamples;
    private int _crossfadeSamplesDone;
    /// <summary>
    /// Caps the loop-seam overlap at a quarter of the loop length; a 2 s loop allows at most 500
    /// ms.
    /// </summary>
    private const double MaxLoopOverlapFraction = 0.25;

    private TimeSpan _position = TimeSpan.Zero;
    private long _samplesPlayed = 0;

    private const int SampleRate = 48000;
    private const int Channels = 2;
    /// <summary>
    /// Interleaved floats per decode chunk: 4096 is 2048 stereo frames, about 42.7 ms at 48 kHz.
    /// </summary>
    private const int BufferSizeSamples = 4096;

    private readonly int _maxBufferedChunks;
    private readonly int _preRollChunks;
    private readonly int _maxStreamChunks;
    private readonly bool _isStreaming;

    public Guid Id { get; } = Guid.NewGuid();
    public string FilePath { get; }
    public AudioPlayerState State { get; private set; } = AudioPlayerState.Stopped;
    
    /// <summary>
    /// Identifies the output sink this player's mix output is routed to. Default null.
    /// </summary>
    public string? OutputSinkId { get; set; }

    /// <summary>
    /// Flips true once a non-looping player has reached its end and the queued audio has drained.
    /// </summary>
    public bool HasCompletedPlayback { get; private set; }
    
    /// <summary>If set, playback starts at this position (else from the start).</summary>
    public TimeSpan? InPoint { get; set; }

    /// <summary>If set, playback ends at this position (else at the file end).</summary>
    public TimeSpan? OutPoint { get; set; }

    /// <summary>When true, playback seeks back to <see cref="InPoint"/> at the end instead of stopping.</summary>
    public bool IsLooping { get; set; }

    /// <summary>Runtime-only linear fade applied as the source approaches <see cref="OutPoint"/>.</summary>
    public int AutoFadeOutMs { get; set; }

    /// <summary>Runtime-only loop-seam overlap. Requires a decoder overlap and is auto-disabled for tempo/pitch processing.</summary>
    public int LoopOverlapCrossfadeMs { get; set; }

    public float PlaybackRate
    {
        get => _playbackRate;
        set
        {
            _playbackRate = Math.Clamp(value, 0.1f, 4.0f);
            // A processor exists only while a decode loop that started with tempo or pitch active
            // is running; otherwise the value is only stored and is used when the decode loop next
            // starts.
            lock (_processorLock)
            {
                if (_tempoShiftProcessor != null) _tempoShiftProcessor.Tempo = _playbackRate;
            }
        }
    }

    public float PitchShiftSemitones
    {
        get => _pitchShiftSemitones;
        set
        {
            _pitchShiftSemitones = Math.Clamp(value, -24.0f, 24.0f);
            lock (_processorLock)
            {
                if (_tempoShiftProcessor != null) _tempoShiftProcessor.PitchSemitones = _pitchShiftSemitones;
            }
        }
    }

    private bool _preservePitch = true;
    public bool PreservePitch
    {
        get => _preservePitch;
        set
        {
            _preservePitch = value;
            lock (_processorLock)
            {
                if (_tempoShiftProcessor != null) _tempoShiftProcessor.PreservePitch = _preservePitch;
            }
        }
    }

    private float _playbackRate = 1.0f;
    public TimeSpan Duration { get; private set; } = TimeSpan.Zero;
    public TimeSpan Position => _position;

    /// <summary>True when the tempo/pitch processor (TempoShiftSampleProvider) should be used for decoding.</summary>
    public bool IsTempoPitchActive =>
        _playbackRate != 1.0f ||
        _pitchShiftSemitones != 0.0f;

    public float Volume
    {
        get => _volume;
        set
        {
            var v = Math.Clamp(value, 0f, 1f);
            // Sets both values, so with no fade running the change is heard on the next frame;
            // during a fade it retargets the ramp, which keeps its original start volume.
            _volume = _targetVolume = v;
        }
    }

    public bool IsFading => _fadeProgress < 1.0;
    public float CurrentVolume => (float)(_fadeStartVolume + (_targetVolume - _fadeStartVolume) * _fadeProgress);

    public float PeakLevel { get; private set; }
    public float PeakLevelL { get; private set; }
    public float PeakLevelR { get; private set; }
    public float RmsLevel { get; private set; }
    public event EventHandler<AudioPlayerState>? StateChanged;
    public event EventHandler? PlaybackEnded;

    /// <summary>
    /// Per-player channel routing. The dictionary keys are SOURCE channel indices (0 = left,
    /// 1 = right); values list the destination bus channels that source channel is added to.
    /// A source channel mapped to both buses fans out; a source channel missing from the
    /// dictionary is silenced. A null dictionary = plain L=0/R=1 passthrough.
    /// </summary>
    public Dictionary<int, int[]>? ChannelRouting { get; set; }

    private AudioPlayer(bool streaming, AudioEngineOptions? options = null)
    {
        // Streaming players have no file; FilePath is only a label and no decoder is ever opened
        // for them.
        FilePath = "(live stream)";
        _isStreaming = streaming;
        var opt = options ?? AudioEngineOptions.Default;
        _maxBufferedChunks = opt.MaxBufferedChunks; 
        _preRollChunks = opt.PreRollChunks; 
        _maxStreamChunks = opt.MaxStreamChunks;
    }

    public AudioPlayer(string filePath, AudioEngineOptions? options = null)
    {
        FilePath = filePath;
        var opt = options ?? AudioEngineOptions.Default;
        _maxBufferedChunks = opt.MaxBufferedChunks; 
        _preRollChunks = opt.PreRollChunks; 
        _maxStreamChunks = opt.MaxStreamChunks;
    }

    // Streaming / externally-pushed PCM mode: a live source pushes interleaved-float PCM
    // directly via PushStreamSamples; no decoder is attached. FillBuffer reads from the same
    // _bufferQueue the file decoder would have populated.

    public bool IsStreaming => _isStreaming;

    public static AudioPlayer CreateStreaming(AudioEngineOptions? options = null)
        => new AudioPlayer(streaming: true, options);

    /// <summary>
    /// Pushes interleaved-float PCM samples into the player's buffer queue.
    /// Caller is responsible for sample-rate and channel-count agreement.
    /// Drops the oldest chunks once more than `MaxStreamChunks` are queued
    /// to bound latency under sustained pressure.
    /// </summary>
    public void PushStreamSamples(float[] samples, int offset, int count)
    {
        if (!_isStreaming || _disposed || count <= 0) return;
        // Copies the samples, so the caller may reuse its array once this returns. Pushes are
        // accepted in any state, including Paused and Stopped.
        var chunk = new float[count];
        Array.Copy(samples, offset, chunk, 0, count);
        _bufferQueue.Enqueue(chunk);
        // High-water guard: if the consumer is starved, bound memory growth + latency
        // by dumping the oldest chunks.
        while (_bufferQueue.Count > _maxStreamChunks && _bufferQueue.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Flushes every buffered chunk of a streaming player.
    /// </summary>
    public void FlushStreamBuffer()
    {
        if (!_isStreaming) return;
        ClearBuffers();
    }

    /// <summary>Approximate sample count currently queued; used for telemetry overlays.</summary>
    public int StreamBufferedSamples
    {
        get
        {
            if (!_isStreaming) return 0;
            int total = 0;
            // Enumerating the concurrent queue walks a snapshot while the DSP thread keeps
            // consuming, so the total is approximate.
            foreach (var c in _bufferQueue) total += c.Length;
            // Read once into a local so a concurrent swap to null cannot fault between the null
            // check and the length.
            var cur = _currentBuffer;
            if (cur != null) total += Math.Max(0, cur.Length - _currentBufferPosition);
            return total;
        }
    }

    public void Play()
    {
        lock (_stateLock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AudioPlayer));
            if (State == AudioPlayerState.Playing) return;
            // Stop leaves the source cancelled; without a fresh one the new decode task would be
            // cancelled before it starts.
            if (_cts.IsCancellationRequested) { _cts.Dispose(); _cts = new CancellationTokenSource(); }
            if (_isStreaming)
            {
                // No decoder; the pusher delivers samples via PushStreamSamples.
                State = AudioPlayerState.Playing;
                StateChanged?.Invoke(this, State);
                return;
            }
            // The decoder is opened once and kept across Stop, so a later Play continues from the
            // decoder's current position; InPoint is applied only on first open.
            if (_decoder == null)
            {
                _decoder = AudioDecoder.Open(FilePath);
                Duration = _decoder.Duration;
                // _samplesPlayed counts interleaved samples.
                if (InPoint.HasValue) { _decoder.Seek(InPoint.Value); _position = InPoint.Value; _samplesPlayed = (long)(InPoint.Value.TotalSeconds * SampleRate * Channels); }
            }
            // Prefill reads the raw decoder; with tempo or pitch active the processor is only
            // created by the decode loop, so no unprocessed audio is queued ahead of it.
            if (!IsTempoPitchActive) Prefill(_preRollChunks);
            State = AudioPlayerState.Playing;
            // The task starts after State is Playing because the loop exits as soon as it sees
            // Stopped.
            _decodingTask = System.Threading.Tasks.Task.Run(DecodingLoop, _cts.Token);
            StateChanged?.Invoke(this, State);
        }
    }

    /// <summary>
    /// Decodes up to <paramref name="targetChunks"/> pre-roll chunks synchronously on the calling
    /// thread, stopping at the OutPoint, at the start of a loop-seam crossfade, at the end of the
    /// file or on a short read. Only used when tempo/pitch processing is off.
    /// </summary>
    private void Prefill(int targetChunks)
    {
        if (_decoder == null) return;
        float[] buffer = new float[BufferSizeSamples];
        TimeSpan outPoint = OutPoint ?? Duration;
        int seamOverlapMs = EffectiveLoopOverlapMs();
        // The seam is where the loop crossfade begins: OutPoint minus the effective overlap.
        TimeSpan? loopSeam = seamOverlapMs <= 0 ? null : outPoint - TimeSpan.FromMilliseconds(seamOverlapMs);
        for (int c = 0; c < targetChunks; c++)
        {
            int availableSamples = SamplesUntil(outPoint);
            if (availableSamples <= 0) return;   // at/past OutPoint
            int requested = Math.Min(buffer.Length, availableSamples);
            if (loopSeam.HasValue)
            {
                // Interleaved samples to the seam; 10 ms before it gives 0.01 * 48000 * 2 = 960.
                int toSeam = (int)((loopSeam.Value - _decoder.Position).TotalSeconds * SampleRate * Channels);
                if (toSeam <= 0) return;          // at/inside the seam — crossfade path owns it
                // Round down to a whole frame so chunks stay stereo-aligned.
                toSeam -= toSeam % Channels;
                requested = Math.Min(requested, toSeam);
            }
            int read;
            try { lock (_processorLock) read = _decoder.Read(buffer, 0, requested); }
            catch { break; }
            if (read <= 0) return;                // EOF before OutPoint
            var chunk = new float[read];
            Array.Copy(buffer, chunk, read);
            _bufferQueue.Enqueue(chunk);
            if (read < requested) return;         // partial read — loop handles the rest
        }
    }

    public void Pause()
    {
        lock (_stateLock)
        {
            if (State != AudioPlayerState.Playing) return;
            // Decoding keeps filling up to the buffered-chunk limit while paused; FillBuffer
            // returns nothing, so queued audio is kept for Resume.
            State = AudioPlayerState.Paused; StateChanged?.Invoke(this, State);
        }
    }
    public void Resume()
    {
        lock (_stateLock)
        {
            if (State != AudioPlayerState.Paused) return;
            State = AudioPlayerState.Playing; StateChanged?.Invoke(this, State);
        }
    }
    public void Stop()
    {
        lock (_stateLock)
        {
            if (State == AudioPlayerState.Stopped) return;
            // Cancelling ends the decode loop and clearing drops audio already decoded; the
            // decoder position is not reset.
            State = AudioPlayerState.Stopped; _cts.Cancel(); ClearBuffers();
            StateChanged?.Invoke(this, State);
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_stateLock)
        {
            // Queued chunks hold audio from the old position and are discarded so the jump is
            // heard at once.
            lock (_processorLock)
            {
                CancelLoopCrossfade();
                _decoder?.Seek(position); _position = position; _samplesPlayed = (long)(position.TotalSeconds * SampleRate * Channels);
            }
            ClearBuffers();
        }
    }

    /// <summary>
    /// Starts a linear volume ramp that the mix engine applies sample-by-sample.
    /// </summary>
    public void FadeTo(float targetVolume, int durationMs, bool stopOnComplete = false)
    {
        lock (_stateLock)
        {
            // Starting from the current, possibly mid-fade, volume avoids a jump when a fade is
            // retargeted.
            _fadeStartVolume = CurrentVolume;
            _targetVolume = Math.Clamp(targetVolume, 0f, 1f);
            // 500 ms gives 0.5 * 48000 * 2 = 48000 samples. A zero duration divides to infinity in
            // UpdateFade, so the fade completes on the first frame.
            _fadeDurationSamples = (durationMs / 1000.0) * SampleRate * Channels;
            _fadeSamplesElapsed = 0.0;
            _fadeProgress = 0.0;
            _stopOnFadeComplete = stopOnComplete;
        }
    }

    /// <summary>
    /// The hot path, called from the mix engine's DSP thread.
    /// </summary>
    public int FillBuffer(float[] output, int offset, int count)
    {
        // Any throw here would crash the DSP thread and silence all audio, so errors are
        // demoted to "0 samples this block".
        if (State != AudioPlayerState.Playing) return 0;
        try { return FillBufferUnsafe(output, offset, count); }
        catch { return 0; }
    }

    private int FillBufferUnsafe(float[] output, int offset, int count)
    {
        int totalCopied = 0;
        float chunkPeakAbsL = 0f, chunkPeakAbsR = 0f;
        double chunkSumSq = 0.0;

        while (totalCopied < count)
        {
            var buf = _currentBuffer;
            var pos = _currentBufferPosition;
            if (buf == null || pos >= buf.Length)
            {
                // An empty queue ends the block early; the rest of output is left as it was, which
                // is silence from this player since it mixes additively.
                if (!_bufferQueue.TryDequeue(out buf) || buf == null) break;
                _currentBuffer = buf; pos = 0; _currentBufferPosition = 0;
            }

            var avail = buf.Length - pos;
            // Zero-length chunks are skipped.
            if (avail <= 0) { _currentBuffer = null; continue; }

            var toCopy = Math.Min(avail, count - totalCopied);
            // Keep copies aligned to stereo frames so left/right never swap.
            if ((toCopy & 1) != 0) toCopy--;
            if (toCopy <= 0) break;
            var routing = ChannelRouting;
            for (var i = 0; i < toCopy; i += 2)
            {
                // Per-player channel routing. The decoder produces stereo frames in source
                // order [L, R]; the routing dict sends each source channel to its bus channels.
                // Null routing = trivial L=0/R=1 passthrough.
                var vol = UpdateFade() * GetAutomaticFadeOutVolume(_samplesPlayed + totalCopied + i);
                float sl = buf[pos + i] * vol, sr = buf[pos + i + 1] * vol;
                float bl, br;
                if (routing is not null)
                {
                    // Routed signals are summed without scaling, so a source sent to both buses,
                    // or both sources sent to one bus, add up. Destinations other than 0 and 1 are
                    // ignored.
                    bl = 0f; br = 0f;
                    if (routing.TryGetValue(0, out var fromL))
                        foreach (var dest in fromL)
                        {
                            if (dest == 0) bl += sl;
                            else if (dest == 1) br += sl;
                        }
                    if (routing.TryGetValue(1, out var fromR))
                        foreach (var dest in fromR)
                        {
                            if (dest == 0) bl += sr;
                            else if (dest == 1) br += sr;
                        }
                }
                else { bl = sl; br = sr; }
                var idx = offset + totalCopied + i;
                if (idx + 1 >= output.Length) break;
                // Adds into output, so the block must be cleared before players are mixed into it.
                output[idx] += bl; output[idx + 1] += br;
                var al = Math.Abs(bl); if (al > chunkPeakAbsL) chunkPeakAbsL = al;
                var ar = Math.Abs(br); if (ar > chunkPeakAbsR) chunkPeakAbsR = ar;
                // Meters read the signal after volume and routing, so they show what this player
                // adds to the bus.
                chunkSumSq += bl * bl + br * br;
            }
            _currentBufferPosition = pos + toCopy;
            totalCopied += toCopy; _samplesPlayed += toCopy;
        }

        _position = TimeSpan.FromSeconds(_samplesPlayed / (double)(SampleRate * Channels));

        // Peak metering: instant attack, exponential decay per block.
        var chunkPeak = Math.Max(chunkPeakAbsL, chunkPeakAbsR);
        // Decay runs per block, so its speed depends on block size: 20 silent blocks leave
        // 0.95^20, about 36% of the peak.
        _peakDecay = Math.Max(chunkPeak, _peakDecay * 0.95f);
        PeakLevel = _peakDecay;
        _peakDecayL = Math.Max(chunkPeakAbsL, _peakDecayL * 0.95f);
        _peakDecayR = Math.Max(chunkPeakAbsR, _peakDecayR * 0.95f);
        PeakLevelL = _peakDecayL;
        PeakLevelR = _peakDecayR;

        // RMS over roughly 50 ms of interleaved samples.
        _rmsAccumulator += chunkSumSq;
        _rmsSampleCount += totalCopied;
        // 4800 interleaved samples are 2400 frames at 48 kHz. Both channels share one RMS value; a
        // larger block is averaged whole.
        if (_rmsSampleCount >= 4800)
        {
            RmsLevel = (float)Math.Sqrt(_rmsAccumulator / _rmsSampleCount);
            _rmsAccumulator = 0.0;
            _rmsSampleCount = 0;
        }

        return totalCopied;
    }

    /// <summary>
    /// Advances the volume fade by one stereo frame and returns the resulting volume.
    /// Called inline per frame inside <see cref="FillBuffer"/>'s mix loop.
    /// </summary>
    private float UpdateFade()
    {
        // With no fade running the target is the steady volume, so Volume changes apply without a
        // ramp.
        if (_fadeProgress >= 1.0) return _targetVolume;
        _fadeSamplesElapsed += Channels; // one interleaved stereo frame
        _fadeProgress = Math.Min(1.0, _fadeSamplesElapsed / _fadeDurationSamples);
        var vol = (float)(_fadeStartVolume + (_targetVolume - _fadeStartVolume) * _fadeProgress);
        if (_fadeProgress >= 1.0)
        {
            _volume = _targetVolume;
            // Stop takes the state lock and raises StateChanged, so it runs off the DSP thread. It
            // is scheduled once, since later calls return at the progress check above.
            if (_stopOnFadeComplete) Task.Run(Stop);
        }
        return vol;
    }

    private async Task DecodingLoop()
    {
        float[] buffer = new float[BufferSizeSamples];
        // Larger than any request (at most 4096), so the processor never writes past it.
        float[] processedBuffer = new float[8192];
        float[] overlapBuffer = new float[BufferSizeSamples];

        // Pitch/tempo branch: wrap the decoder in the tempo/pitch processor.
        if (IsTempoPitchActive && _decoder != null)
        {
            // The processor is created only here, so whether tempo/pitch processing runs is fixed
            // for the life of this loop.
            lock (_processorLock)
            {
                _tempoShiftProcessor = new TempoShiftSampleProvider(_decoder.GetSampleProvider(), _playbackRate, _pitchShiftSemitones, _preservePitch);
            }
        }

        var token = _cts.Token;
        try
        {
            while (!token.IsCancellationRequested && State != AudioPlayerState.Stopped)
            {
                // Backpressure: wait until the mix engine has consumed some queued chunks.
                while (_bufferQueue.Count >= _maxBufferedChunks && !token.IsCancellationRequested)
                    await Task.Delay(5, token);
                if (token.IsCancellationRequested) break;

                if (_inLoopCrossfade)
                {
                    // A failed or exhausted crossfade falls back to a plain jump to the loop
                    // start.
                    lock (_processorLock)
                    {
                        if (_inLoopCrossfade && !EnqueueLoopCrossfadeChunk(buffer, overlapBuffer))
                        {
                            SeekInternal(InPoint ?? TimeSpan.Zero);
                        }
                    }
                    continue;
                }

                TimeSpan outPoint = OutPoint ?? Duration;
                int seamOverlapMs = EffectiveLoopOverlapMs();
                // Starts only while the decoder is inside the window from OutPoint minus the
                // overlap up to OutPoint. Excluded with tempo/pitch because the overlap decoder is
                // mixed raw, bypassing the processor.
                lock (_processorLock)
                {
                    if (IsLooping && seamOverlapMs > 0 &&
                        !IsTempoPitchActive &&
                        _decoder != null &&
                        _decoder.Position >= outPoint - TimeSpan.FromMilliseconds(seamOverlapMs) &&
                        _decoder.Position < outPoint &&
                        BeginLoopCrossfade(seamOverlapMs))
                    {
                        if (!EnqueueLoopCrossfadeChunk(buffer, overlapBuffer))
                        {
                            SeekInternal(InPoint ?? TimeSpan.Zero);
                        }
                        continue;
                    }
                }

                if (_decoder != null && _decoder.Position >= outPoint)
                {
                    if (IsLooping)
                    {
                        // Loop jumps keep the queued audio, so the loop end and the loop start
                        // play back to back.
                        SeekInternal(InPoint ?? TimeSpan.Zero);
                    }
                    else
                    {
                        // Wait for the queued PCM to drain through the mix engine before flipping
                        // HasCompletedPlayback.
                        await DrainAndStopAsync(token);
                        return;
                    }
                }

                int valid = _decoder != null ? SamplesUntil(outPoint) : 0;
                if (valid <= 0)
                {
                    if (IsLooping)
                        SeekInternal(InPoint ?? TimeSpan.Zero);
                    else { await DrainAndStopAsync(token); return; }
                    continue;
                }

                int requested = Math.Min(buffer.Length, valid);
                if (IsLooping && seamOverlapMs > 0 && !IsTempoPitchActive && _decoder != null)
                {
                    int toSeam = (int)((outPoint - TimeSpan.FromMilliseconds(seamOverlapMs) - _decoder.Position).TotalSeconds * SampleRate * Channels);
                    // At the seam nothing is read, leaving the seam to the crossfade branch above
                    // on the next pass.
                    if (toSeam <= 0) continue;
                    toSeam -= toSeam % Channels;
                    requested = Math.Min(requested, toSeam);
                }

                int read;
                // Read under the lock because the tempo, pitch and preserve-pitch setters change
                // the processor from other threads.
                lock (_processorLock)
                {
                    if (_tempoShiftProcessor != null && _tempoShiftProcessor.IsProcessing)
                        read = _tempoShiftProcessor.Read(processedBuffer, 0, requested);
                    else
                        read = _decoder?.Read(buffer, 0, requested) ?? 0;
                }

                if (read > 0)
                {
                    var chunk = new float[read];
                    Array.Copy((_tempoShiftProcessor?.IsProcessing ?? false) ? processedBuffer : buffer, chunk, read);
                    _bufferQueue.Enqueue(chunk);
                }
                else if (read == 0)
                {
                    // Zero means the source ended before OutPoint; treated the same as reaching
                    // it.
                    if (IsLooping) SeekInternal(InPoint ?? TimeSpan.Zero);
                    else { await DrainAndStopAsync(token); return; }
                }
            }
        }
        catch (OperationCanceledException) { /* expected on player Stop — silent */ }
        catch (Exception ex)
        {
            // Catch + log + clean-stop so the mix engine survives a single bad source.
            Console.Error.WriteLine("AudioPlayer decode error: " + ex.Message);
            // Only this player stops; Stop cancels the token and clears its queue while the rest
            // of the mix keeps running.
            Stop();
        }
        finally
        {
            // Runs on every exit; the processor is dropped so a later Play rebuilds it with the
            // settings current then.
            CancelLoopCrossfade();
            lock (_processorLock)
            {
                _tempoShiftProcessor?.Dispose();
                _tempoShiftProcessor = null;
            }
        }
    }

    private int EffectiveLoopOverlapMs()
    {
        // 0 disables the seam crossfade: not looping, no overlap requested, or an empty or
        // inverted loop.
        if (!IsLooping || LoopOverlapCrossfadeMs <= 0) return 0;
        var loopIn = InPoint ?? TimeSpan.Zero;
        var loopOut = OutPoint ?? Duration;
        var loopDurationMs = Math.Max(0, (loopOut - loopIn).TotalMilliseconds);
        if (loopDurationMs <= 0) return 0;
        var adaptiveMaxMs = (int)(loopDurationMs * MaxLoopOverlapFraction);
        // A 2 s loop with 800 ms requested gives 500 ms.
        return Math.Clamp(LoopOverlapCrossfadeMs, 0, adaptiveMaxMs);
    }

    private int SamplesUntil(TimeSpan position)
    {
        if (_decoder == null) return 0;
        // 0.5 ms ahead is 0.0005 * 96000 = 48 interleaved samples. The result is whole frames and
        // never negative.
        var result = (int)Math.Floor((position - _decoder.Position).TotalSeconds * SampleRate * Channels);
        return Math.Max(0, result - (result % Channels));
    }

    /// <summary>
    /// Automatic one-shot source fade-out. It intentionally does not mutate Volume or looping.
    /// </summary>
    private float GetAutomaticFadeOutVolume(long sourceSample)
    {
        // Disabled while looping, so the loop end is never faded to silence.
        if (AutoFadeOutMs <= 0 || IsLooping) return 1f;
        var sourceIn = InPoint ?? TimeSpan.Zero;
        var sourceOut = OutPoint ?? Duration;
        if (sourceOut <= sourceIn) return 1f;

        var sourceInSample = (long)Math.Round(sourceIn.TotalSeconds * SampleRate * Channels);
        var sourceOutSample = (long)Math.Round(sourceOut.TotalSeconds * SampleRate * Channels);
        var requestedFade = (long)Math.Round((AutoFadeOutMs / 1000.0) * SampleRate * Channels);
        // Capped at the full in-to-out length, so a fade longer than the source starts at the in
        // point.
        var fadeSamples = Math.Min(requestedFade, sourceOutSample - sourceInSample);
        if (fadeSamples <= 0) return 1f;

        var fadeStart = sourceOutSample - fadeSamples;
        if (sourceSample < fadeStart) return 1f;
        if (sourceSample >= sourceOutSample) return 0f;
        // Linear from 1 at fadeStart to 0 at OutPoint: with OutPoint at 10 s and a 1000 ms fade,
        // out is sample 960000, the fade starts at 864000, and sample 912000 gives 0.5.
        return (float)(sourceOutSample - sourceSample) / fadeSamples;
    }

    private bool BeginLoopCrossfade(int overlapMs)
    {
        try
        {
            CancelLoopCrossfade();
            TimeSpan sourceIn = InPoint ?? TimeSpan.Zero;
            // A second decoder on the same file reads the loop head while the main decoder
            // finishes the tail.
            _overlapDecoder = AudioDecoder.Open(FilePath);
            _overlapDecoder.Seek(sourceIn);
            // At least one frame; 100 ms gives 0.1 * 48000 * 2 = 9600 samples.
            _crossfadeTotalSamples = Math.Max(
                Channels,
                (int)(overlapMs / 1000.0 * SampleRate * Channels));
            _crossfadeTotalSamples -= _crossfadeTotalSamples % Channels;
            if (_crossfadeTotalSamples <= 0)
            {
                CancelLoopCrossfade();
                return false;
            }
            _crossfadeSamplesDone = 0;
            _inLoopCrossfade = true;
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("AudioPlayer loop crossfade open failed: " + ex.Message);
            CancelLoopCrossfade();
            return false;
        }
    }

    private bool EnqueueLoopCrossfadeChunk(float[] tailBuffer, float[] headBuffer)
    {
        AudioDecoder? overlapDecoder = _overlapDecoder;
        if (_decoder == null || overlapDecoder == null || !_inLoopCrossfade)
            return false;

        int remaining = _crossfadeTotalSamples - _crossfadeSamplesDone;
        if (remaining <= 0)
        {
            FinishLoopCrossfade();
            return true;
        }

        int requested = Math.Min(tailBuffer.Length, remaining);
        requested -= requested % Channels;
        if (requested <= 0)
        {
            FinishLoopCrossfade();
            return true;
        }

        int tailRead;
        int headRead;
        try
        {
            // Both sides request the same count so tail and head line up frame by frame in the
            // mixed chunk.
            tailRead = _decoder.Read(tailBuffer, 0, requested);
            headRead = overlapDecoder.Read(headBuffer, 0, requested);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("AudioPlayer loop crossfade read failed: " + ex.Message);
            CancelLoopCrossfade();
            return false;
        }

        // Only the shorter read is mixed; extra samples read on the longer side are dropped.
        int toMix = Math.Min(tailRead, headRead);
        toMix -= toMix % Channels;
        if (toMix <= 0)
        {
            // Either side running dry cancels the crossfade; the caller then jumps to the loop
            // start.
            CancelLoopCrossfade();
            return false;
        }

        var mixed = new float[toMix];
        for (int i = 0; i < toMix; i += Channels)
        {
            // Linear crossfade from the loop tail into the loop head.
            double t = (_crossfadeSamplesDone + i) / (double)_crossfadeTotalSamples;
            // Gains always sum to 1 (linear, not equal-power); t runs across the whole overlap,
            // not per chunk.
            float tailGain = (float)(1.0 - t);
            float headGain = (float)t;
            for (int ch = 0; ch < Channels; ch++)
                mixed[i + ch] = tailBuffer[i + ch] * tailGain + headBuffer[i + ch] * headGain;
        }

        _bufferQueue.Enqueue(mixed);
        _crossfadeSamplesDone += toMix;
        if (_crossfadeSamplesDone >= _crossfadeTotalSamples)
            FinishLoopCrossfade();
        return true;
    }

    private void FinishLoopCrossfade()
    {
        // The head decoder becomes the main one, already one overlap past InPoint; position is
        // resynced from it.
        _decoder?.Dispose();
        _decoder = _overlapDecoder;
        _overlapDecoder = null;
        _inLoopCrossfade = false;
        _crossfadeTotalSamples = 0;
        _crossfadeSamplesDone = 0;
        if (_decoder != null)
        {
            _position = _decoder.Position;
            _samplesPlayed = (long)(_position.TotalSeconds * SampleRate * Channels);
        }
    }

    private void CancelLoopCrossfade()
    {
        _inLoopCrossfade = false;
        _crossfadeTotalSamples = 0;
        _crossfadeSamplesDone = 0;
        _overlapDecoder?.Dispose();
        _overlapDecoder = null;
    }

    /// <summary>
    /// Waits (up to 3 s, not counting time paused) for the queued audio to be consumed, then a
    /// further 200 ms of safety margin, before marking playback complete and stopping.
    /// </summary>
    private async Task DrainAndStopAsync(CancellationToken token)
    {
        // The deadline bounds the wait if the mix engine stops pulling, so completion still fires.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        while (_bufferQueue.Count > 0 && !token.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            if (State == AudioPlayerState.Paused) deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
            await Task.Delay(5, token);
        }
        while (_currentBuffer != null && _currentBufferPosition < _currentBuffer.Length && !token.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            if (State == AudioPlayerState.Paused) deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
            await Task.Delay(5, token);
        }
        // Final 200 ms safety margin: the mix engine and the output stream still hold
        // samples after pulling them from the player.
        try { await Task.Delay(200, token); }
        catch (OperationCanceledException) { return; }

        // Stop or Dispose during the drain suppresses completion; it is reported only for natural
        // ends.
        if (token.IsCancellationRequested) return;
        HasCompletedPlayback = true;
        // Raised on the decode thread before Stop, so handlers see the state from before the stop.
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
        Stop();
    }

    private void SeekInternal(TimeSpan position)
    {
        CancelLoopCrossfade();
        // Unlike Seek, queued chunks are kept so loop jumps are gapless.
        _decoder?.Seek(position); _position = position; _samplesPlayed = (long)(position.TotalSeconds * SampleRate * Channels);
        lock (_processorLock)
        {
            // The processor reads from the decoder's sample provider, so it is rebuilt on the
            // reseeked decoder with the current tempo, pitch and preserve-pitch settings.
            if (_tempoShiftProcessor != null && _decoder != null)
            {
                _tempoShiftProcessor.Dispose();
                _tempoShiftProcessor = new TempoShiftSampleProvider(_decoder.GetSampleProvider(), _playbackRate, _pitchShiftSemitones, _preservePitch);
            }
        }
    }

    private void ClearBuffers()
    {
        while (_bufferQueue.TryDequeue(out _)) { }
        // The partly played chunk is dropped too, so no stale audio resumes.
        _currentBuffer = null;
        _currentBufferPosition = 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop returns early when already stopped, so cancellation is requested again directly.
        Stop(); _cts.Cancel();
        // Waits at most 1 s for the decode task before disposing the decoders it uses.
        try { _decodingTask?.Wait(1000); }
        catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException)) { }
        catch (OperationCanceledException) { }
        CancelLoopCrossfade();
        lock (_processorLock)
        {
            _tempoShiftProcessor?.Dispose();
            _tempoShiftProcessor = null;
        }
        _decoder?.Dispose();
        _decoder = null;
        _cts.Dispose();
    }
}
