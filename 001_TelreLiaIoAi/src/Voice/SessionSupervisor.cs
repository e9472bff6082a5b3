namespace TelreLia.Io.Ai.Voice;

/// <summary>Timing knobs for the conversation loop.</summary>
public sealed class SupervisorConfig
{
    /// <summary>After this much silence the upstream session is closed and its context handed off.</summary>
    public double SilenceTimeoutSeconds { get; init; } = 60.0;

    /// <summary>After this much silence the uplink stream is paused but the upstream session stays warm.</summary>
    public double KeepWarmAfterSeconds { get; init; } = 5.0;

    /// <summary>Length, in seconds, of audio buffered while no session is open (speech-onset window).</summary>
    public double PreRollSeconds { get; init; } = 1.5;

    /// <summary>Consecutive VAD-active frames required before opening a session from idle (echo rejection).</summary>
    public int SpeechOnsetMinFrames { get; init; } = 3;
}

/// <summary>
/// Ring buffer of the most recent uplink frames, flushed when a session opens so the beginning of the
/// utterance that triggered it is not lost.
/// </summary>
public sealed class PreRollBuffer
{
    private readonly Queue<byte[]> _frames = new();
    private readonly int _frameBytes;

    public int CapacityFrames { get; }

    public PreRollBuffer(double seconds = 1.5, int frameBytes = VoiceAgentConstants.FrameBytes, int frameMs = VoiceAgentConstants.FrameMs)
    {
        _frameBytes = frameBytes;
        // Frame count is seconds divided by frame length, at least one. With the defaults, 1.5 s
        // at 20 ms gives 75 frames.
        CapacityFrames = Math.Max(1, (int)Math.Round(seconds * 1000 / frameMs));
    }

    public void Push(byte[] frame)
    {
        // Frames are forced to the fixed size so every queued entry holds the same amount of
        // audio. Short frames are zero-padded and long ones truncated.
        if (frame.Length != _frameBytes)
        {
            if (frame.Length < _frameBytes)
            {
                var padded = new byte[_frameBytes];
                Buffer.BlockCopy(frame, 0, padded, 0, frame.Length);
                frame = padded;
            }
            else
            {
                frame = frame.AsSpan(0, _frameBytes).ToArray();
            }
        }
        // This is a loop rather than a single dequeue, so the queue never exceeds capacity after
        // the push.
        while (_frames.Count >= CapacityFrames)
        {
            _frames.Dequeue();
        }
        _frames.Enqueue(frame);
    }

    /// <summary>
    /// Returns the frames oldest first and leaves the buffer empty, so the same audio is never
    /// flushed twice.
    /// </summary>
    public List<byte[]> Drain()
    {
        var drained = _frames.ToList();
        _frames.Clear();
        return drained;
    }

    public void Clear() => _frames.Clear();
}

/// <summary>
/// Frame-level gate for the uplink pause. The threshold tracks the local noise floor rather than being a
/// static volume ceiling, which low-level steady line noise could exceed, holding the gate open
/// (and each stray open costs an upstream utterance). <paramref name="rmsThreshold"/> &gt; 0 pins a fixed
/// threshold instead of adapting it.
/// </summary>
public sealed class LocalVadGate
{
    private const double FloorMultiplier = 1.75;
    public const double MinAdaptiveThreshold = 350.0;

    private readonly int _hangoverMs;
    private readonly double _fixedThreshold;
    private double _noiseFloor;
    private double _nowMs;
    private double? _lastSpeechAtMs;

    public LocalVadGate(int hangoverMs = 250, double rmsThreshold = 0)
    {
        _hangoverMs = hangoverMs;
        _fixedThreshold = rmsThreshold;
    }

    /// <summary>
    /// A positive fixed threshold wins. Otherwise the adaptive threshold never drops below 350; a
    /// floor of 400 gives 400 × 1.75 = 700.
    /// </summary>
    public double CurrentThreshold => _fixedThreshold > 0
        ? _fixedThreshold
        : Math.Max(MinAdaptiveThreshold, _noiseFloor * FloorMultiplier);

    /// <summary>
    /// Classify a frame at <paramref name="nowMs"/>; returns true if the gate is still within the hangover
    /// window after the latest speech. <paramref name="freezeAdaptation"/> skips this frame's noise-floor
    /// adaptation.
    /// </summary>
    public bool Feed(byte[] frame, double nowMs, bool freezeAdaptation = false)
    {
        _nowMs = nowMs;
        if (IsSpeech(frame, freezeAdaptation))
        {
            _lastSpeechAtMs = nowMs;
            return true;
        }
        return IsActive();
    }

    /// <summary>
    /// Stays active for up to the hangover after the last speech frame. Before any speech it is
    /// never active.
    /// </summary>
    public bool IsActive() => _lastSpeechAtMs.HasValue && _nowMs - _lastSpeechAtMs.Value <= _hangoverMs;

    /// <summary>
    /// Only clears the speech timestamp; the learned noise floor is kept.
    /// </summary>
    public void Reset() => _lastSpeechAtMs = null;

    private bool IsSpeech(byte[] frame, bool freezeAdaptation = false)
    {
        // A frame shorter than one 16-bit sample is treated as silence and does not touch the
        // noise floor.
        if (frame.Length < 2)
        {
            return false;
        }
        long sumSq = 0;
        // Reads little-endian 16-bit PCM pairs. A trailing odd byte is ignored.
        for (var i = 0; i + 1 < frame.Length; i += 2)
        {
            short sample = BitConverter.ToInt16(frame, i);
            // The sum is kept as a long so squared samples of up to about 1.07e9 each cannot
            // overflow.
            sumSq += (long)sample * sample;
        }
        var count = frame.Length / 2;
        var rms = Math.Sqrt((double)sumSq / count);
        // Adapt the floor unless the threshold is fixed or adaptation is frozen: asymmetric so speech
        // barely lifts it — slow to rise, quick to fall.
        if (_fixedThreshold <= 0 && !freezeAdaptation)
        {
            UpdateNoiseFloor(rms);
        }
        // The threshold is taken after the floor update, so this frame already counts toward it.
        return rms > CurrentThreshold;
    }

    private void UpdateNoiseFloor(double rms)
    {
        // Falling follows at 30% per frame and rising at 0.5%. A floor of 300 hit by 3000 rises
        // only to 313.5.
        var alpha = rms < _noiseFloor ? 0.30 : 0.005;
        _noiseFloor += (rms - _noiseFloor) * alpha;
    }
}

/// <summary>
/// Level-normalises the uplink speech toward the realtime server's input RMS target; quiet speech is
/// amplified (up to a cap) so the detector actually sees it.
/// </summary>
public sealed class UplinkGain
{
    public const double TargetRms = 4000.0;
    private const double MaxGain = 10.0;

    private double _speechRms = -1;

    public double CurrentGain { get; private set; } = 1.0;

    public void ObserveSpeech(double rms)
    {
        // Zero or negative levels are ignored so silence cannot push the gain to its cap.
        if (rms <= 0)
        {
            return;
        }
        // The first observation seeds the average; later ones move it 5% toward the new level.
        _speechRms = _speechRms < 0 ? rms : _speechRms + (rms - _speechRms) * 0.05;
        // Gain is target over average speech level, kept between 1 and 10. An average of 800 gives
        // 5; 200 caps at 10.
        CurrentGain = Math.Clamp(TargetRms / Math.Max(_speechRms, 1.0), 1.0, MaxGain);
    }

    public byte[] Apply(byte[] frame)
    {
        // Near-unity gain returns the same array rather than a copy.
        if (CurrentGain <= 1.01)
        {
            return frame;
        }
        var output = new byte[frame.Length];
        for (var i = 0; i + 1 < frame.Length; i += 2)
        {
            var scaled = (int)Math.Round(BitConverter.ToInt16(frame, i) * CurrentGain);
            // The scaled sample is clipped to the 16-bit range instead of wrapping.
            scaled = Math.Clamp(scaled, short.MinValue, short.MaxValue);
            output[i] = (byte)(scaled & 0xFF);
            output[i + 1] = (byte)((scaled >> 8) & 0xFF);
        }
        return output;
    }
}

/// <summary>
/// Headless voice session state machine for one endpoint: the idle/warm/active/cooldown timing and the
/// commands that open, feed, pause and close the upstream session.
/// </summary>
public sealed class SessionSupervisor
{
    private int _consecutiveActive;
    private double? _lastActiveAtSeconds;

    public VoiceSessionState State { get; private set; } = VoiceSessionState.Idle;

    public PreRollBuffer PreRoll { get; }

    public SupervisorConfig Config { get; }

    public SessionSupervisor(SupervisorConfig? config = null, PreRollBuffer? preRoll = null)
    {
        Config = config ?? new SupervisorConfig();
        PreRoll = preRoll ?? new PreRollBuffer(Config.PreRollSeconds);
    }

    /// <summary>Timer-driven silence detection: warm on keep-warm-after, close on the silence timeout.</summary>
    public List<VoiceAgentCommand> Tick(double nowSeconds)
    {
        var commands = new List<VoiceAgentCommand>();
        // Before any voice activity has been seen, the timer never changes state.
        if (_lastActiveAtSeconds == null)
        {
            return commands;
        }
        // Tick mirrors the silence transitions in ProcessFrame, so warm and close still happen
        // when no frames arrive.
        if (State == VoiceSessionState.Active && SilenceFor(nowSeconds) >= Config.KeepWarmAfterSeconds)
        {
            commands.Add(new VoiceAgentCommand(VoiceCommandKind.PauseAppend));
            commands.Add(SetState(VoiceSessionState.Warm));
        }
        else if (State == VoiceSessionState.Warm && SilenceFor(nowSeconds) >= Config.SilenceTimeoutSeconds)
        {
            commands.Add(new VoiceAgentCommand(VoiceCommandKind.CloseSession));
            commands.Add(SetState(VoiceSessionState.Cooldown));
        }
        return commands;
    }

    /// <summary>Per-frame input: every frame feeds the pre-roll; the state machine decides the commands.</summary>
    public List<VoiceAgentCommand> ProcessFrame(byte[] frame, bool vadActive, double nowSeconds)
    {
        // Every frame is buffered in every state, so the onset frames that reach the threshold are
        // part of the flush.
        PreRoll.Push(frame);
        if (vadActive)
        {
            _consecutiveActive++;
            _lastActiveAtSeconds = nowSeconds;
        }
        else
        {
            // Any inactive frame breaks the run, so onset needs unbroken consecutive active
            // frames.
            _consecutiveActive = 0;
        }

        var commands = new List<VoiceAgentCommand>();
        switch (State)
        {
            case VoiceSessionState.Idle:
            case VoiceSessionState.Cooldown:
                // Require sustained voice before any session activity so lone echo or desk-bump spikes
                // never open a session.
                if (_consecutiveActive >= Config.SpeechOnsetMinFrames)
                {
                    commands.Add(new VoiceAgentCommand(VoiceCommandKind.OpenSession));
                    // The flush comes after OpenSession so buffered audio goes into the new
                    // session.
                    var preroll = PreRoll.Drain();
                    if (preroll.Count > 0)
                    {
                        commands.Add(new VoiceAgentCommand(VoiceCommandKind.FlushPreroll, preroll));
                    }
                    commands.Add(SetState(VoiceSessionState.Active));
                }
                break;
            case VoiceSessionState.Active:
                if (vadActive)
                {
                    commands.Add(new VoiceAgentCommand(VoiceCommandKind.Append, frame));
                }
                else if (SilenceFor(nowSeconds) >= Config.KeepWarmAfterSeconds)
                {
                    commands.Add(new VoiceAgentCommand(VoiceCommandKind.PauseAppend));
                    commands.Add(SetState(VoiceSessionState.Warm));
                }
                else
                {
                    // Silence shorter than keep-warm is still appended, keeping pauses within an
                    // utterance.
                    commands.Add(new VoiceAgentCommand(VoiceCommandKind.Append, frame));
                }
                break;
            case VoiceSessionState.Warm:
                if (_consecutiveActive >= Config.SpeechOnsetMinFrames)
                {
                    // Resuming from warm sends no OpenSession, because the upstream session is
                    // still open.
                    var preroll = PreRoll.Drain();
                    if (preroll.Count > 0)
                    {
                        commands.Add(new VoiceAgentCommand(VoiceCommandKind.FlushPreroll, preroll));
                    }
                    commands.Add(SetState(VoiceSessionState.Active));
                }
                else if (SilenceFor(nowSeconds) >= Config.SilenceTimeoutSeconds)
                {
                    commands.Add(new VoiceAgentCommand(VoiceCommandKind.CloseSession));
                    commands.Add(SetState(VoiceSessionState.Cooldown));
                }
                break;
        }
        return commands;
    }

    /// <summary>
    /// The upstream session ended out-of-band: the state is reset to idle locally so the next
    /// utterance opens a new session.
    /// </summary>
    public void ResetToIdle()
    {
        // The last-activity time is kept, so Tick can still act on later silence.
        State = VoiceSessionState.Idle;
        _consecutiveActive = 0;
    }

    /// <summary>
    /// Moves the last-activity time forward to <paramref name="nowSeconds"/>, once some activity has been seen.
    /// </summary>
    public void NoteActivity(double nowSeconds)
    {
        // Only moves the time forward; it never starts the silence clock itself.
        if (_lastActiveAtSeconds != null && nowSeconds > _lastActiveAtSeconds)
        {
            _lastActiveAtSeconds = nowSeconds;
        }
    }

    private VoiceAgentCommand SetState(VoiceSessionState state)
    {
        State = state;
        // State changes are reported as the lowercase enum name, for example "warm".
        return new VoiceAgentCommand(VoiceCommandKind.NotifyState, state.ToString().ToLowerInvariant());
    }

    private double SilenceFor(double nowSeconds) =>
        _lastActiveAtSeconds is double last ? Math.Max(0.0, nowSeconds - last) : double.PositiveInfinity;
}
