using System.Runtime.InteropServices;
using TelreLia.Core;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Processing;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PortAudioSharp;

namespace TelreLia.Io.Audio.Mixing;

/// <summary>
/// Named audio bus. Owns the inputs that route into this endpoint, a master
/// volume control, and an optional delay line for PA alignment.
///
/// The output stream is created on-demand via <see cref="StartPlayback"/> and
/// torn down via <see cref="StopPlayback"/>. This keeps each mixer able to
/// point at a different output device (e.g. speakers in one mixer, a virtual
/// output in another).
/// </summary>
public sealed class AudioMixer : IAudioMixer
{
    private readonly MixingSampleProvider _nativeMixer;
    private readonly VolumeSampleProvider _volumeProvider;
    private readonly DelayLine _delayLine;
    /// <summary>
    /// Guarded by _lock; kept in step with _nativeMixer so lookups by id can find the input to
    /// remove.
    /// </summary>
    private readonly List<MixerInputAdapter> _inputs = [];
    private readonly object _lock = new();
    /// <summary>
    /// Serialises start and stop; separate from _lock so input changes never wait on device open.
    /// </summary>
    private readonly object _playbackLock = new();
    private PortAudioSharp.Stream? _portAudioStream;
    /// <summary>
    /// True only while this mixer holds a PortAudio.Initialize that it must match with one
    /// Terminate.
    /// </summary>
    private bool _portAudioOwned;
    private int _captureChannels;
    private bool _disposed;
    /// <summary>
    /// Grown only, never shrunk, so the audio callback does not allocate on every block.
    /// </summary>
    private float[] _callbackBuffer = [];
    private float[] _captureBuffer = [];

    // Capture taps fed from the input side of the duplex PortAudio callback
    // (e.g. speakers-out → WebRTC). Avoids duplicating a DVS bind and racing a
    // second PortAudio duplex on the same device.
    private readonly List<CaptureTap> _captureTaps = [];
    private readonly object _captureTapLock = new();
    private AudioEngine? _audioEngine;
    private readonly string? _preferredDeviceId;
    private readonly string? _preferredDeviceName;
    private readonly AudioEngineOptions _options;

    public string OutputEndpointId { get; }

    public AudioFormat Format { get; }
    public void BindAudioEngine(AudioEngine engine) => _audioEngine = engine;

    // PortAudio is initialised on an MTA thread on Windows.
    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);
    private const uint CoinitMultithreaded = 0x0;

    public AudioMixer(string endpointId, AudioFormat format, string? preferredDeviceName = null, string? preferredDeviceId = null,
        AudioEngineOptions? options = null)
    {
        OutputEndpointId = endpointId;
        Format = format;
        _preferredDeviceName = preferredDeviceName;
        _preferredDeviceId = preferredDeviceId;
        _options = options ?? AudioEngineOptions.Default;

        var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels);

        // ReadFully keeps returning silence with no inputs so the output stream never ends.
        _nativeMixer = new MixingSampleProvider(waveFormat){ReadFully = true};
        _volumeProvider = new VolumeSampleProvider(_nativeMixer);
        // Order matters: volume is applied before the delay, so delay changes cross-fade
        // post-volume audio.
        _delayLine = new DelayLine(_volumeProvider);
    }

    /// <summary>Master volume for this mixer, clamped to 0..1.</summary>
    public float MasterVolume
    {
        get => _volumeProvider.Volume;
        // Values above 1 are clamped, so this control cannot boost.
        set => _volumeProvider.Volume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Additional delay applied to the entire mix before output. Use to align
    /// this output with e.g. a PA. Cross-fades instead of clicking when changed.
    /// </summary>
    public TimeSpan OutputDelay
    {
        get => _delayLine.Delay;
        set => _delayLine.Delay = value;
    }

    public bool IsRunning => _portAudioStream is not null;

    /// <summary>Device-local output channel count used by the latest started stream.
    /// This is not a virtual or spatial speaker channel; it scopes internal speaker taps to this mixer.</summary>
    public int CaptureChannels => _captureChannels;

    public bool MatchesCaptureDevice(string deviceIdOrName)
        => PortAudioDeviceMatch.MatchesAny(deviceIdOrName, _preferredDeviceId, _preferredDeviceName);

    public IDisposable AddCaptureTap(Action<float[], int> onSamples)
    {
        var tap = new CaptureTap(this, onSamples);
        lock (_captureTapLock) _captureTaps.Add(tap);
        return tap;
    }

    public IReadOnlyList<IMixerInput> Inputs
    {
        // Returns a snapshot; later adds and removes are not seen by the caller.
        get { lock (_lock) return _inputs.ToList<IMixerInput>().AsReadOnly(); }
    }

    /// <summary>
    /// Attach an audio source to this mixer. Returns the input so callers can
    /// hold onto it for later removal or control.
    /// </summary>
    public IMixerInput AddInput(IAudioSource source, float initialGain = 1f)
    {
        lock (_lock)
        {
            var adapter = new MixerInputAdapter(source, this, initialGain);
            _inputs.Add(adapter);
            _nativeMixer.AddMixerInput(adapter);
            return adapter;
        }
    }

    public void RemoveInput(string inputId)
    {
        lock (_lock)
        {
            var target = _inputs.FirstOrDefault(i => i.Id == inputId);
            if (target is null) return;
            _inputs.Remove(target);
            _nativeMixer.RemoveMixerInput(target);
        }
    }

    /// <summary>Open the configured output device and start streaming the mix.</summary>
    public void StartPlayback()
    {
        lock (_playbackLock)
        {
            StartPlaybackLocked();
        }
    }

    private void StartPlaybackLocked()
    {
        // A second start while running is a no-op.
        if (_portAudioStream is not null) return;

        try
        {
            // PortAudio on Windows is happier in MTA; switch the thread to MTA
            // before opening PortAudio. ole32 only exists on Windows.
            if (OperatingSystem.IsWindows())
            {
                CoInitializeEx(IntPtr.Zero, CoinitMultithreaded);
            }

            var paGateTaken = false;
            try
            {
                // PortAudio setup is shared process-wide, so Initialize, device lookup and stream
                // open run under the global gate.
                Monitor.Enter(PortAudioGate.Lock, ref paGateTaken);
                PortAudio.Initialize();
                _portAudioOwned = true;
                var deviceIndex = FindBestOutputDevice(_preferredDeviceId, _preferredDeviceName);
                if (deviceIndex < 0)
                {
                    // Undo our own Initialize before throwing, so the session count stays
                    // balanced.
                    PortAudio.Terminate();
                    _portAudioOwned = false;
                    throw new AudioDeviceException(
                        "No local audio device — that's OK. Skip hearing on this box, or send cartwall SFX to a network audio device " +
                        "(AES67, ST2110, Sonos, garden speaker, etc.) under I/O.");
                }

                var deviceInfo = PortAudio.GetDeviceInfo(deviceIndex);

                // Always log the device we actually opened alongside what was requested.
                Console.WriteLine(
                    $"[AudioMixer] '{OutputEndpointId}' (wanted id '{_preferredDeviceId ?? "-"}', name '{_preferredDeviceName ?? "Default"}') " +
                    $"opening index {deviceIndex}: {deviceInfo.name} " +
                    $"(maxIn={deviceInfo.maxInputChannels} maxOut={deviceInfo.maxOutputChannels}) @ requested {Format.SampleRate} Hz / {Format.Channels}ch " +
                    $"(device default {deviceInfo.defaultSampleRate} Hz)");

                // macOS always uses the high latency setting regardless of options.
                var highLatency = _options.PreferHighDeviceLatency || OperatingSystem.IsMacOS();
                var outParams = new StreamParameters
                {
                    device = deviceIndex,
                    channelCount = Format.Channels,
                    sampleFormat = SampleFormat.Float32,
                    suggestedLatency = highLatency
                        ? deviceInfo.defaultHighOutputLatency
                        : deviceInfo.defaultLowOutputLatency
                };

                // Optional capture for internal speaker taps on duplex-capable outputs.
                // Wired for speakers-out → WebRTC: avoids a second DVS bind alongside duplex.
                StreamParameters? inParams = null;
                _captureChannels = 0;
                // macOS TCC denies microphone (PortAudio input) access to the
                // default aqua GUI session, so only open the input leg from a
                // logged-in terminal (SECURITYSESSIONID) session. Keeps full duplex
                // where it works; a headless aqua launch runs output-only.
                if (deviceInfo.maxInputChannels > 0 && MacOsCanCaptureInThisSession())
                {
                    // The device's input count is used, clamped to 1..256, not the output channel
                    // count.
                    _captureChannels = Math.Clamp(deviceInfo.maxInputChannels, 1, 256);
                    inParams = new StreamParameters
                    {
                        device = deviceIndex,
                        channelCount = _captureChannels,
                        sampleFormat = SampleFormat.Float32,
                        suggestedLatency = highLatency
                            ? deviceInfo.defaultHighInputLatency
                            : deviceInfo.defaultLowInputLatency
                    };
                }

                try
                {
                    _portAudioStream = new PortAudioSharp.Stream(
                        inParams,
                        outParams,
                        Format.SampleRate,
                        (uint)_options.FramesPerBuffer,
                        StreamFlags.ClipOff,
                        MixerAudioCallback,
                        IntPtr.Zero);

                    if (_captureChannels > 0)
                    {
                        Console.WriteLine(
                            $"[AudioMixer] '{OutputEndpointId}' duplex capture {_captureChannels}ch on {deviceInfo.name} " +
                            $"(WebRTC ingest taps this stream — do not open a second DVS bind)");
                    }
                }
                catch (Exception ex) when (inParams.HasValue)
                {
                    // Duplex unsupported by host API / driver combo — fall back to output-only.
                    Console.WriteLine($"[AudioMixer] '{OutputEndpointId}' duplex open failed ({ex.Message}); falling back to output-only");
                    // Reset before the retry so the callback ignores input on an output-only
                    // stream.
                    _captureChannels = 0;
                    _portAudioStream = new PortAudioSharp.Stream(
                        null,
                        outParams,
                        Format.SampleRate,
                        (uint)_options.FramesPerBuffer,
                        StreamFlags.ClipOff,
                        MixerAudioCallback,
                        IntPtr.Zero);
                }

                // Start runs inside the gate; a failure here reaches the cleanup below.
                _portAudioStream.Start();
            }
            finally
            {
                if (paGateTaken)
                    Monitor.Exit(PortAudioGate.Lock);
            }
        }
        catch (AudioDeviceException)
        {
            // Our own device errors pass through unwrapped, keeping their message.
            throw;
        }
        catch (Exception ex)
        {
            // PortAudio failed (driver rejected the config, device busy, no
            // matching device, etc.). Any stream and the PortAudio session we may
            // have opened before the throw can still be holding the device — a
            // leaked session blocks every later shared/exclusive capture on the
            // endpoint until the process restarts. Drop both handles before
            // surfacing the error so the next start re-opens cleanly.
            PortAudioStreams.SafeDispose(_portAudioStream);
            _portAudioStream = null;
            if (_portAudioOwned)
            {
                var paGateTaken = false;
                try
                {
                    Monitor.Enter(PortAudioGate.Lock, ref paGateTaken);
                    try
                    {
                        // Terminate errors are swallowed so the original failure is the one
                        // reported.
                        PortAudio.Terminate();
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    if (paGateTaken) Monitor.Exit(PortAudioGate.Lock);
                }

                _portAudioOwned = false;
            }

            var paMsg = ex is PortAudioSharp.PortAudioException paEx
                ? $" [PortAudio error: {paEx.ErrorCode}]"
                : "";
            // Matched by enum name text so any spelling that contains InvalidSampleRate gets the
            // resync hint.
            var rateMismatchHint = ex is PortAudioSharp.PortAudioException paEx2 &&
                                   paEx2.ErrorCode.ToString().Contains("InvalidSampleRate", StringComparison.OrdinalIgnoreCase)
                ? $" The configured sample rate ({Format.SampleRate} Hz) does not match what this device's driver " +
                  "will accept — re-select the device in the endpoint's device picker so the sample rate is re-synced to " +
                  "the device's native rate, or edit the endpoint's 'sampleRate' property directly."
                : "";
            throw new AudioDeviceException(
                $"PortAudio initialization failed: {ex.Message}{paMsg}. " +
                $"The local audio device may not be available on this system.{rateMismatchHint}",
                ex);
        }
    }

    /// <summary>
    /// Order: explicit index, exact name, first WASAPI on Windows, then PortAudio's default, which
    /// can be negative when none exists.
    /// </summary>
    private int FindBestOutputDevice(string? preferredDeviceId, string? preferredDeviceName)
    {
        var deviceCount = PortAudio.DeviceCount;

        // 1. Explicit PortAudio device index ("PortAudio:<n>" or "<n>").
        if (!string.IsNullOrWhiteSpace(preferredDeviceId))
        {
            const string prefix = "PortAudio:";
            var idPart = preferredDeviceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? preferredDeviceId[prefix.Length..]
                : preferredDeviceId;
            // An index out of range or without outputs falls through to the name search.
            if (int.TryParse(idPart, out var directIdx) && directIdx >= 0 && directIdx < deviceCount)
            {
                try
                {
                    var info = PortAudio.GetDeviceInfo(directIdx);
                    if (info.maxOutputChannels > 0)
                        return directIdx;
                }
                catch
                {
                }
            }
        }

        // 2. Exact name; prefer a device whose default rate matches the endpoint SampleRate, then WASAPI.
        //    (Windows often lists two rows for the same speaker name: WASAPI vs DirectSound.)
        if (!string.IsNullOrWhiteSpace(preferredDeviceName) &&
            !string.Equals(preferredDeviceName, "Default", StringComparison.OrdinalIgnoreCase))
        {
            var nameMatch = -1;
            var nameMatchIsWasapi = false;
            var nameMatchRateMatches = false;
            for (var i = 0; i < deviceCount; i++)
            {
                try
                {
                    var info = PortAudio.GetDeviceInfo(i);
                    if (info.maxOutputChannels <= 0)
                        continue;
                    if (!string.Equals(info.name, preferredDeviceName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var isWasapi = OperatingSystem.IsWindows() &&
                                   PortAudioNative.TryGetHostApiType(info.hostApi, out var hat) &&
                                   hat == PortAudioNative.PaHostApiTypeId.WASAPI;
                    var rateMatches = (int)info.defaultSampleRate == Format.SampleRate;

                    // Rate match outranks WASAPI; with equal rate match a WASAPI row replaces a
                    // non-WASAPI one, else the first row wins.
                    if (nameMatch < 0 ||
                        (rateMatches && !nameMatchRateMatches) ||
                        (rateMatches == nameMatchRateMatches && isWasapi && !nameMatchIsWasapi))
                    {
                        nameMatch = i;
                        nameMatchIsWasapi = isWasapi;
                        nameMatchRateMatches = rateMatches;
                    }
                }
                catch
                {
                }
            }

            if (nameMatch >= 0)
                return nameMatch;
        }

        // 3. Prefer WASAPI when neither preference matched (e.g. default select).
        if (OperatingSystem.IsWindows())
        {
            for (var i = 0; i < deviceCount; i++)
            {
                try
                {
                    var info = PortAudio.GetDeviceInfo(i);
                    if (info.maxOutputChannels <= 0) continue;
                    if (!PortAudioNative.TryGetHostApiType(info.hostApi, out var htype)) continue;
                    if (htype == PortAudioNative.PaHostApiTypeId.WASAPI)
                        return i;
                }
                catch
                {
                }
            }
        }

        return PortAudio.DefaultOutputDevice;
    }

    public void StopPlayback()
    {
        lock (_playbackLock)
        {
            if (_portAudioStream is not null)
            {
                PortAudioStreams.SafeStopAndDispose(_portAudioStream);
                _portAudioStream = null;
            }

            if (_portAudioOwned)
            {
                // Stop matches each Initialize with one Terminate under the gate.
                lock (PortAudioGate.Lock)
                {
                    try
                    {
                        PortAudio.Terminate();
                    }
                    catch
                    {
                    }
                }

                _portAudioOwned = false;
            }

            // Reset so CaptureChannels does not report a stream that is gone.
            _captureChannels = 0;
        }
    }

    private StreamCallbackResult MixerAudioCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        try
        {
            // Both the pointer and the channel count are checked, since the output-only fallback
            // passes no input.
            if (input != IntPtr.Zero && _captureChannels > 0)
            {
                var captureCount = (int)frameCount * _captureChannels;
                if (_captureBuffer.Length < captureCount)
                    _captureBuffer = new float[captureCount];
                // Taps get the shared buffer, valid only for this call; a tap that keeps data must
                // copy it.
                Marshal.Copy(input, _captureBuffer, 0, captureCount);

                CaptureTap[] taps;
                // Snapshot under lock so taps can be added or disposed during delivery.
                lock (_captureTapLock)
                    taps = _captureTaps.ToArray();

                foreach (var tap in taps)
                {
                    try
                    {
                        tap.Deliver(_captureBuffer, captureCount);
                    }
                    catch
                    {
                        // One bad consumer must not starve output capture.
                    }
                }
            }

            var count = (int)frameCount * Format.Channels;
            if (_callbackBuffer.Length < count) _callbackBuffer = new float[count];

            // The delay line always returns the full count, so the read value is not needed.
            _delayLine.Read(_callbackBuffer, 0, count);
            // Lets the engine add into the same block after master volume and delay.
            _audioEngine?.MixIntoLocalSink(OutputEndpointId, _callbackBuffer, 0, count, Format.Channels);

            Marshal.Copy(_callbackBuffer, 0, output, count);
        }
        catch
        {
            var silentBuf = new float[(int)frameCount * Format.Channels];
            Marshal.Copy(silentBuf, 0, output, silentBuf.Length);
        }

        // Always continue so one bad block does not stop the stream.
        return StreamCallbackResult.Continue;
    }

    /// <summary>
    /// Reads the same pipeline as the device callback; calling both at once splits the audio
    /// between them.
    /// </summary>
    public int ReadFromPipeline(float[] buffer, int offset, int count)
    {
        return _delayLine.Read(buffer, offset, count);
    }

    /// <summary>
    /// macOS TCC denies microphone (PortAudio input) access to the default
    /// <c>aqua</c> GUI session, so opening a duplex capture stream made by a
    /// headless <c>launchctl</c>-launched server process fails with
    /// "Internal PortAudio Error". A logged-in Terminal session sets
    /// <c>SECURITYSESSIONID</c>; only open the input leg there. Headless GUI
    /// launches degrade to output-only so the rest of the server still starts.
    /// </summary>
    private static bool MacOsCanCaptureInThisSession()
    {
        if (!OperatingSystem.IsMacOS()) return true;
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SECURITYSESSIONID"));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopPlayback();
        // No finalizer here; this call only marks disposal done.
        GC.SuppressFinalize(this);
    }

    private sealed class CaptureTap : IDisposable
    {
        private readonly AudioMixer _owner;
        private readonly Action<float[], int> _onSamples;
        /// <summary>
        /// Volatile so the audio thread sees disposal before removal from the list finishes.
        /// </summary>
        private volatile bool _disposed;

        public CaptureTap(AudioMixer owner, Action<float[], int> onSamples)
        {
            _owner = owner;
            _onSamples = onSamples;
        }

        public void Deliver(float[] samples, int count)
        {
            // A snapshot taken before Dispose may still hold this tap; this flag stops late
            // delivery.
            if (_disposed) return;
            _onSamples(samples, count);
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_owner._captureTapLock)
                _owner._captureTaps.Remove(this);
        }
    }
}
