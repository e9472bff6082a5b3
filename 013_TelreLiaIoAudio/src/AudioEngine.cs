using System.Runtime.InteropServices;
using TelreLia.Io.Audio.Abstractions;
using Microsoft.Extensions.Configuration;
using TelreLia.Io.Audio.Mixing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using PortAudioSharp;

namespace TelreLia.Io.Audio;

/// <summary>
/// Core audio engine that manages PortAudio and audio playback.
/// Implements BackgroundService for proper lifecycle management.
/// </summary>
public class AudioEngine : BackgroundService
{
    /// <summary>
    /// COINIT_MULTITHREADED = 0
    /// </summary>
    private const uint CoinitMultithreaded = 0;

    public const int SampleRate = 48000;
    public const int Channels = 2;

    [DllImport("ole32.dll", EntryPoint = "CoInitializeEx", ExactSpelling = true)]
    private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);
    private readonly ILogger<AudioEngine> _logger;
    private readonly AudioEngineOptions _options;
    private readonly ConcurrentDictionary<Guid, AudioPlayer> _players = new();
    private readonly object _streamLock = new();
    private readonly ConcurrentDictionary<Guid, Guid> _spatialPlayerIds = new();
    private readonly ConcurrentDictionary<string, SpatialDeviceStream> _spatialStreams = new();
    private readonly ConcurrentDictionary<Guid, FanOutSampleCache> _fanOutCaches = new();
    private bool _portAudioInitialized;
    private PortAudioSharp.Stream? _outputStream;
    private float _masterVolume = 1.0f;

    public SpatialAudioRouter? SpatialRouter { get; set; }

    public int FramesPerBuffer => _options.FramesPerBuffer;
    public AudioEngineOptions Options => _options;
    public float MasterVolume
    {
        get => _masterVolume;
        set => _masterVolume = Math.Clamp(value, 0f, 1f);
    }

    private bool _masterMuted;

    /// <summary>When <see cref="MasterMuted"/> is true, all mixed samples output silence (hardware mute only; WAV preview unaffected).</summary>
    public bool MasterMuted
    {
        get => _masterMuted;
        set => _masterMuted = value;
    }
    public int CurrentDeviceIndex { get; private set; } = -1;
    public string? CurrentDeviceName { get; private set; }
    public bool IsRunning => _outputStream != null;
    public bool IsInitialized => _portAudioInitialized;

    /// <summary>Per-process health surface read by `/api/audio/health`.</summary>
    public AudioHealthMonitor Health { get; } = new();

    /// <summary>
    /// True while <see cref="RescanDevices"/> has torn down <see cref="_outputStream"/> and is re-initializing PortAudio.
    /// UI should surface this as a distinct YELLOW state so the empty Active Streams list during the rescan window
    /// doesn't look like a hard "0 streams" failure.
    /// </summary>
    internal bool Rescanning { get; private set; }

    // Reusable mix buffer — avoids 47 allocations/sec in audio callback
    private float[] _mixBuffer = Array.Empty<float>();

    private IAudioMixerRegistry? _mixers;

    public void BindMixerRegistry(IAudioMixerRegistry mixers)
    {
        _mixers = mixers;
    }

    // Test-only injection buffers for U2U loopback testing; supplies audio to a specific network sink via MixForNetworkSink.
    private readonly ConcurrentDictionary<string, SinkInjectionBuffer> _sinkInjections = new();

    /// <summary>
    /// Queues a test tone for injection into a specific network sink's mix.
    /// Used for U2U loopback testing — the test tone is summed into the sink's audio callback.
    /// </summary>
    public void InjectTestToneForNetworkSink(string sinkId, int durationMs = 2000)
    {
        // Frames for the requested duration at the engine rate, for example 2000 ms at 48 kHz
        // gives 96000 frames and 192000 interleaved floats.
        int sampleCount = (int)(SampleRate * durationMs / 1000.0);
        var pcm = new float[sampleCount * 2]; // stereo
        for (int i = 0; i < sampleCount; i++)
        {
            double t = i / (double)SampleRate;
            // Ascending tone: E5 (659 Hz) then A5 (880 Hz) which crosses 784 Hz threshold
            double freq = t < durationMs / 2000.0 ? 659.25 : 880.0;
            // Each half restarts its time at zero, so both halves get their own 50 ms fade-in and
            // fade-out from the envelope below. The sine phase still uses the absolute t.
            double toneT = t < durationMs / 2000.0 ? t : t - (durationMs / 2000.0);
            // A 50 ms linear ramp at each end. The fade-out term assumes each half lasts 1 s,
            // which matches the default 2000 ms; other durations shift where the fade-out falls.
            double envelope = Math.Min(1.0, Math.Min(toneT / 0.05, (1.0 - toneT) / 0.05));
            float sample = (float)(0.4 * envelope * Math.Sin(2 * Math.PI * freq * t));
            pcm[i * 2] = sample;     // L
            pcm[i * 2 + 1] = sample; // R
        }
        // Replaces any injection that is still pending for this sink. It is drained only by
        // MixForNetworkSink, and only once that sink is next mixed.
        _sinkInjections[sinkId] = new SinkInjectionBuffer(pcm);
    }

    private sealed class SinkInjectionBuffer
    {
        private readonly float[] _samples;
        private int _pos;

        public SinkInjectionBuffer(float[] samples) => _samples = samples;

        public int Drain(float[] dest, int offset, int count)
        {
            // A buffer is read once and never rewinds. Once _pos reaches the end, Drain returns 0
            // and IsDrained stays true.
            int available = _samples.Length - _pos;
            int toCopy = Math.Min(available, count);
            if (toCopy <= 0) return 0;
            Array.Copy(_samples, _pos, dest, offset, toCopy);
            _pos += toCopy;
            return toCopy;
        }

        public bool IsDrained => _pos >= _samples.Length;
    }

    public AudioEngine(ILogger<AudioEngine> logger, IConfiguration? config = null)
    {
        _logger = logger;
        _options = AudioEngineOptions.FromConfiguration(config);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returns control to the host right away, so the blocking PortAudio and COM setup below
        // does not hold up host startup.
        await Task.Yield();

        // Explicit opt-out always wins: if DisablePortAudio=true in config, just post a
        // friendly message and idle. This is the cleanest way to confirm the headless
        // service host is up without touching audio at all.
        if (_options.DisablePortAudio)
        {
            _logger.LogInformation(
                "AudioEngine: PortAudio disabled via AudioEngineOptions.DisablePortAudio — local audio offline.");
            Health.SetUnhealthy(
                "Local audio disabled (DisablePortAudio). Network audio devices (AES67, ST2110, Sonos, garden speaker, etc.) still work — configure under I/O.");
            while (!stoppingToken.IsCancellationRequested)
            {
                // The service stays alive but idle so that the host keeps running. Cancellation is
                // the only way out.
                try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
            return;
        }

        // Service-mode default: skip PortAudio during Start() unless explicitly opting in.
        // Powershell `Start-Process -WindowStyle Hidden` (and most Windows services) get a handoff
        // of the WinSta0 window station but no audio device profiles; the first PortAudio.Initialize()
        // call there has been observed to block in MMDevAPI lookups for 30-90s, which is what surfaced
        // as the "PS1 hangs post-launch" bug. If the user really wants local audio in service mode,
        // they can set TelreLia:AudioEngine:EnableLocalAudioInServiceMode=true.
        if (AudioEngineOptions.IsHeadlessServiceHost())
        {
            if (!_options.EnableLocalAudioInServiceMode)
            {
                _logger.LogInformation(
                    "AudioEngine: running as a headless service — local PortAudio audio is disabled by default. " +
                    "Network audio (Sonos, AES67) is fully operational. To enable local sound card output in service mode, " +
                    "set TelreLia:AudioEngine:EnableLocalAudioInServiceMode=true in appsettings.json.");
                Health.SetUnhealthy(
                    "Local audio disabled in service mode (default safe setting). Set TelreLia:AudioEngine:EnableLocalAudioInServiceMode=true to enable. " +
                    "Network audio devices (AES67, ST2110, Sonos, garden speaker, etc.) still work — configure under I/O.");
                while (!stoppingToken.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
                return;
            }

            // Belt-and-suspenders: even with the opt-in flag, run the registry/driver pre-flight first.
            if (!WindowsAudioPreflight.IsInProcessAudioSafe(_logger))
            {
                _logger.LogWarning(
                    "AudioEngine: audio pre-flight failed — a faulty audio driver is likely present. Local audio disabled. " +
                    "Set EnableLocalAudioInServiceMode=false to suppress this message. Network audio (Sonos, AES67) is fully operational.");
                Health.SetUnhealthy(
                    "Local audio unavailable (audio pre-flight failed — check audio drivers). " +
                    "Network audio devices (AES67, ST2110, Sonos, garden speaker, etc.) still work — configure under I/O.");
                while (!stoppingToken.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
                return;
            }
        }

        // PortAudio on Windows uses COM (CoTaskMemAlloc) which requires this thread to be
        // explicitly initialized. ThreadPool and Task.Run threads have uninitialized COM.
        // Yield() above frees the thread so .NET's non-blocking startup can complete first.
        if (OperatingSystem.IsWindows())
        {
            // 0 means COINIT_MULTITHREADED. S_OK (0), S_FALSE (1, already initialized) and
            // RPC_E_CHANGED_MODE (0x80010106) are all expected, so only other results are logged,
            // and only at debug level.
            var coHr = CoInitializeEx(IntPtr.Zero, CoinitMultithreaded);
            if (coHr != 0 && coHr != 1 && coHr != unchecked((int)0x80010106))
            {
                _logger.LogDebug("AudioEngine CoInitializeEx returned 0x{Result:X8}", coHr);
            }
        }

        var audioAvailable = false;
        try
        {
            // Every Initialize and Terminate goes through PortAudioGate.Lock so they never overlap
            // with other users of the global PortAudio state.
            lock (PortAudioGate.Lock)
            {
                PortAudioSharp.PortAudio.Initialize();
            }

            audioAvailable = true;
            _logger.LogInformation("PortAudio initialized: {Version}", PortAudioSharp.PortAudio.VersionInfo.versionText);
        }
        catch (DllNotFoundException dllEx)
        {
            var detail = ComposeDllLoadDiagnostic(dllEx);
            _logger.LogWarning(dllEx, "PortAudio initialization failed — audio output will be unavailable. The server will continue running. {Detail}", detail);
            Health.SetUnhealthy(detail);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PortAudio initialization failed — audio output will be unavailable. The server will continue running. Check that audio drivers are installed.");
            Health.SetUnhealthy($"Audio system initialization failed: {ex.Message}");
        }

        // Retry loop: if audio wasn't available at startup, keep retrying every 30s.
        if (!audioAvailable)
        {
            // Retries every 30 s until cancellation. Retry failures are swallowed without logging,
            // so the warning logged at startup is the only trace.
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                try
                {
                    lock (PortAudioGate.Lock)
                    {
                        PortAudioSharp.PortAudio.Initialize();
                    }

                    audioAvailable = true;
                    _logger.LogInformation("PortAudio initialized on retry — audio now available");
                    break;
                }
                catch { continue; }
            }
            if (!audioAvailable)
            {
                return;
            }
        }

        // Set only after a successful Initialize. The enumeration, device-setting and test-tone
        // methods return empty or false until this is true.
        _portAudioInitialized = true;

        // PortAudio can be initialized before HAL plugins (Dante Virtual Soundcard, BlackHole, loopdevice, etc.)
        // have finished registering on macOS. Stabilize the device list, then open the best output.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                await StabilizeMacOsDeviceListAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        LogAvailableDevices();

        // Start with default output device
        var defaultDevice = PortAudioSharp.PortAudio.DefaultOutputDevice;
        // A negative value means PortAudio reports no default output. The engine keeps running,
        // and players can still reach network sinks.
        if (defaultDevice >= 0)
        {
            if (StartOutput(defaultDevice))
            {
                _logger.LogInformation("Audio engine started with default device: {Device}", CurrentDeviceName);
                Health.SetHealthy();
            }
            else
            {
                _logger.LogWarning("Failed to start default audio device. Use Diagnostics page to select a device.");
                Health.SetUnhealthy("Failed to open default audio device. Check Diagnostics page.");
            }
        }
        else
        {
            _logger.LogWarning("No default audio device found — local hearing unavailable (expected on headless). Network audio devices can still receive cartwall SFX.");
            Health.SetUnhealthy("No local audio device — that's OK. Skip hearing on this box, or send cartwall SFX to a network audio device (AES67, ST2110, Sonos, garden speaker, etc.) under I/O.");
        }

        if (OperatingSystem.IsMacOS())
        {
            // Fire-and-forget: late HAL plugins (Dante) sometimes appear 5–20s after PortAudio Init.
            _ = LateMacOsDeviceRescanAsync(stoppingToken);
        }

        // Keep the service running and handle player cleanup
        while (!stoppingToken.IsCancellationRequested)
        {
            // Clean up finished non-looping one-shot players
            var toRemove = _players.Values
                .Where(p => p.State == AudioPlayerState.Stopped && p.HasCompletedPlayback)
                .Select(p => p.Id)
                .ToList();

            foreach (var id in toRemove)
            {
                if (_players.TryRemove(id, out var player))
                {
                    // Spatial registration is dropped before Dispose so no spatial stream keeps a
                    // reference to the disposed player.
                    UnregisterSpatialPlayer(id);
                    player.Dispose();
                }
            }

            // Unlike the idle loops, cancellation here throws out of ExecuteAsync, which the host
            // treats as a normal stop.
            await Task.Delay(100, stoppingToken);
        }
    }

    /// <summary>
    /// Get list of available audio output devices
    /// </summary>
    public List<AudioDeviceInfo> GetOutputDevices()
    {
        var devices = new List<AudioDeviceInfo>();

        if (!_portAudioInitialized)
        {
            return devices;
        }

        try
        {
            // Indices are only valid for the current PortAudio enumeration. Any Terminate and
            // Initialize in RescanDevices renumbers them.
            for (int i = 0; i < PortAudioSharp.PortAudio.DeviceCount; i++)
            {
                var info = PortAudioSharp.PortAudio.GetDeviceInfo(i);
                if (info.maxOutputChannels > 0)
                {
                    devices.Add(new AudioDeviceInfo
                    {
                        Index = i,
                        Name = info.name,
                        MaxChannels = info.maxOutputChannels,
                        DefaultSampleRate = info.defaultSampleRate,
                        IsDefault = i == PortAudioSharp.PortAudio.DefaultOutputDevice,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate audio devices");
        }

        return devices;
    }

    /// <summary>
    /// Get richer diagnostics for every PortAudio output device: host API, latency window,
    /// and a hint of which sample rates are commonly supported. Used by the diagnostics page.
    /// </summary>
    public List<AudioDeviceDetailInfo> GetOutputDevicesDetail()
    {
        var devices = new List<AudioDeviceDetailInfo>();

        if (!_portAudioInitialized)
        {
            return devices;
        }

        try
        {
            var count = PortAudioSharp.PortAudio.DeviceCount;
            var defaultIdx = PortAudioSharp.PortAudio.DefaultOutputDevice;

            for (int i = 0; i < count; i++)
            {
                PortAudioSharp.DeviceInfo info;
                // One device whose info cannot be read is skipped without ending the whole
                // listing.
                try { info = PortAudioSharp.PortAudio.GetDeviceInfo(i); }
                catch { continue; }

                if (info.maxOutputChannels <= 0)
                {
                    continue;
                }

                var hostApiName = PortAudioNative.TryGetHostApiType(info.hostApi, out var apiId)
                    ? PortAudioNative.DisplayName(apiId)
                    : InferHostApiName(info.name, info.hostApi);

                // Truncates the driver's double rate, for example 44100.0 gives 44100.
                var sr = (int)info.defaultSampleRate;
                var rates = CandidateRates(sr, hostApiName);

                devices.Add(new AudioDeviceDetailInfo
                {
                    Id = $"PortAudio:{i}",
                    Index = i,
                    Name = info.name,
                    HostApi = hostApiName,
                    MaxInputChannels = info.maxInputChannels,
                    MaxOutputChannels = info.maxOutputChannels,
                    DefaultSampleRate = sr,
                    SupportedSampleRates = rates,
                    IsDefault = i == defaultIdx,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate audio devices (detail)");
        }

        return devices;
    }

    /// <summary>
    /// Get list of available audio input devices
    /// </summary>
    public List<AudioDeviceDetailInfo> GetInputDevicesDetail()
    {
        var devices = new List<AudioDeviceDetailInfo>();

        if (!_portAudioInitialized)
        {
            return devices;
        }

        try
        {
            var count = PortAudioSharp.PortAudio.DeviceCount;
            var defaultIdx = PortAudioSharp.PortAudio.DefaultInputDevice;

            for (int i = 0; i < count; i++)
            {
                PortAudioSharp.DeviceInfo info;
                try { info = PortAudioSharp.PortAudio.GetDeviceInfo(i); }
                catch { continue; }

                if (info.maxInputChannels <= 0)
                {
                    continue;
                }

                var hostApiName = PortAudioNative.TryGetHostApiType(info.hostApi, out var apiId)
                    ? PortAudioNative.DisplayName(apiId)
                    : InferHostApiName(info.name, info.hostApi);

                var sr = (int)info.defaultSampleRate;
                var rates = CandidateRates(sr, hostApiName);

                devices.Add(new AudioDeviceDetailInfo
                {
                    Id = $"PortAudio:{i}",
                    Index = i,
                    Name = info.name,
                    HostApi = hostApiName,
                    MaxInputChannels = info.maxInputChannels,
                    MaxOutputChannels = info.maxOutputChannels,
                    DefaultSampleRate = sr,
                    SupportedSampleRates = rates,
                    IsDefault = i == defaultIdx,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate audio input devices");
        }

        return devices;
    }

    /// <summary>
    /// Best-effort host-api name when PortAudio's HostApiTypeId enum doesn't include the host
    /// (some 3rd-party virtual drivers). We parse device-name suffixes conventionally appended
    /// by PortAudio (e.g. "A120 ACM-Dante-JC (ASIO)") before falling back to the index.
    /// </summary>
    private static string InferHostApiName(string deviceName, int hostApiIndex)
    {
        if (deviceName.Contains("ASIO", StringComparison.OrdinalIgnoreCase))
        {
            return "ASIO";
        }

        if (OperatingSystem.IsWindows())
        {
            // The index-to-name guesses are a fallback only, used when PortAudioNative cannot map
            // the host API. They can be wrong on hosts that order their APIs differently.
            return hostApiIndex switch
            {
                0 => "Windows MME",
                1 => "Windows DirectSound",
                2 => "ASIO",
                3 => "Windows WDM-KS",
                4 => "Windows WASAPI",
                _ => $"API {hostApiIndex}",
            };
        }

        return hostApiIndex switch
        {
            0 => "Core Audio",
            1 => "ALSA",
            2 => "JACK",
            _ => $"API {hostApiIndex}",
        };
    }

    /// <summary>
    /// Builds a small list of "commonly safe" output rates — default + 48 kHz + 96 kHz + 192 kHz.
    /// Drivers that don't support the rate will fail at PortAudio Open time, which is the right
    /// place to surface that to the user (the diagnostics UI shows the supported list as advisory).
    /// </summary>
    private static int[] CandidateRates(int defaultRate, string hostApiName)
    {
        // A sorted set removes the duplicate when the default is already 44100 or 48000, so a 48
        // kHz default on MME gives [44100, 48000].
        var set = new SortedSet<int> { 44100, 48000, defaultRate };
        if (hostApiName.Contains("ASIO", StringComparison.OrdinalIgnoreCase) ||
            hostApiName.Contains("WASAPI", StringComparison.OrdinalIgnoreCase) ||
            hostApiName.Contains("WDM", StringComparison.OrdinalIgnoreCase) ||
            hostApiName.Contains("Core Audio", StringComparison.OrdinalIgnoreCase) ||
            hostApiName.Contains("JACK", StringComparison.OrdinalIgnoreCase))
        {
            set.Add(88_200);
            set.Add(96_000);
            set.Add(192_000);
        }
        return set.ToArray();
    }

    /// <summary>
    /// Set the output device
    /// </summary>
    public bool SetOutputDevice(string deviceIdOrName)
    {
        if (!_portAudioInitialized)
        {
            return false;
        }

        // Unknown names resolve to the default output rather than -1, so this only fails when
        // there is no default device either.
        var deviceIndex = FindDeviceIndex(deviceIdOrName);
        if (deviceIndex < 0)
        {
            return false;
        }

        // Stops first because StartOutput returns early while a stream already exists. The old
        // device stays closed if the new one fails to open.
        StopOutput();
        var result = StartOutput(deviceIndex);

        if (result)
        {
            Health.SetHealthy();
        }
        else
        {
            Health.SetUnhealthy("Failed to open selected audio device.");
        }

        return result;
    }

    /// <summary>
    /// macOS AUHAL / HAL plugins often finish registering a moment after PortAudio Initialize.
    /// We sample <see cref="PortAudio.DeviceCount"/> until two consecutive probes agree (same count &gt; 0),
    /// or the deadline hits.
    /// </summary>
    private async Task StabilizeMacOsDeviceListAsync(
        CancellationToken stoppingToken,
        TimeSpan? maxWait = null,
        TimeSpan? probeInterval = null)
    {
        var deadline = maxWait ?? TimeSpan.FromSeconds(30);
        var step = probeInterval ?? TimeSpan.FromSeconds(2);
        var sw = Stopwatch.StartNew();
        var lastCount = -1;
        var stableRounds = 0;

        _logger.LogInformation(
            "AudioEngine: waiting for macOS CoreAudio device list to stabilize " +
            "(HAL plugins such as Dante Virtual Soundcard often load after LaunchDaemon start)");

        // Each probe does a full Terminate and Initialize, because PortAudio only enumerates
        // devices at Initialize time.
        while (sw.Elapsed < deadline && !stoppingToken.IsCancellationRequested)
        {
            int count;
            lock (PortAudioGate.Lock)
            {
                if (_portAudioInitialized)
                {
                    try
                    {
                        PortAudioSharp.PortAudio.Terminate();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "PortAudio.Terminate during macOS stabilize probe");
                    }

                    _portAudioInitialized = false;
                }

                PortAudioSharp.PortAudio.Initialize();
                _portAudioInitialized = true;
                count = PortAudioSharp.PortAudio.DeviceCount;
            }

            _logger.LogInformation(
                "AudioEngine: macOS audio probe — {Count} PortAudio device(s) after {ElapsedMs}ms",
                count, sw.ElapsedMilliseconds);

            // Exits after three matching probes in a row: the first sets lastCount and the next
            // two count as stable. At 2 s per probe that is about 4 s at best, with a cap of 30 s.
            if (count == lastCount && count > 0)
            {
                stableRounds++;
                if (stableRounds >= 2)
                {
                    _logger.LogInformation(
                        "AudioEngine: macOS device list stable at {Count} device(s)", count);
                    return;
                }
            }
            else
            {
                stableRounds = 0;
                lastCount = count;
            }

            // Cancellation throws out of this method, and the caller handles it.
            await Task.Delay(step, stoppingToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "AudioEngine: macOS stabilize finished after {ElapsedMs}ms with {Count} device(s)",
            sw.ElapsedMilliseconds, lastCount);
    }

    /// <summary>
    /// Some HAL plugins (e.g. Dante Virtual Soundcard) do not appear in the first probe even after
    /// stabilize completes. Re-probe once on a utility queue so we can switch from Built-in Output
    /// to a better endpoint without requiring a manual Rescan click.
    /// </summary>
    private async Task LateMacOsDeviceRescanAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        int count;
        try
        {
            count = GetOutputDevices().Count;
        }
        catch
        {
            return;
        }

        // Acts only when the list still looks bare, meaning at most one output. A normal list of
        // devices is left alone.
        if (count > 1)
        {
            return;
        }

        _logger.LogInformation(
            "AudioEngine: only {Count} output device(s) after startup — running late macOS PortAudio rescan " +
            "(looking for late HAL devices such as Dante Virtual Soundcard)",
            count);

        try
        {
            RescanDevices();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Late macOS device rescan failed");
        }
    }

    /// <summary>
    /// Re-enumerate PortAudio devices, re-open the current output stream against the current default
    /// (or any previously-selected device that still exists), and re-run channel-name detection.
    ///
    /// Intended for operator use when audio devices change at runtime — e.g. SISCO wasn't running
    /// when the server started so its virtual device wasn't enumerated. PortAudio captures the
    /// device list at <see cref="PortAudio.Initialize"/> time and never updates it, so without this
    /// the user would have to fully restart the process.
    ///
    /// Currently-playing players that were streaming through the old <see cref="_outputStream"/> are
    /// keepers — the mixer loop re-reads <see cref="_outputStream"/> on its next write, so sound
    /// resumes on the new device within a buffer.
    /// </summary>
    public bool RescanDevices()
    {
        // The whole rescan holds _streamLock, so StartOutput and StopOutput from other threads
        // wait until it finishes. Those calls re-enter the same lock on this thread, which C#
        // locks allow.
        lock (_streamLock)
        {
            Rescanning = true;
        try
        {
            var recoveryMixers = new List<AudioMixer>();
            if (_mixers != null)
            {
                foreach (var mx in _mixers.All)
                {
                    if (mx is AudioMixer am && am.IsRunning)
                    {
                        recoveryMixers.Add(am);
                        // Running mixers are stopped before Terminate so their PortAudio streams
                        // are closed while the handles are still valid. They are reopened at the
                        // end.
                        am.StopPlayback();
                    }
                }
            }

            // Remember the current device by name so we can re-resolve it after re-init — indices
            // change whenever a new device appears/disappears.
            var previousName = CurrentDeviceName;

            // Spatial streams hold PortAudio streams opened against indices in the old enumeration.
            // After Terminate/Initialize those indices are stale — Pa_OpenStream would target the wrong
            // device (or fail). Dispose them now; routed players' OutputSinkId stays bound and
            // StartOutput/SpatialSinkStreamManager will recreate streams on demand.
            foreach (var s in _spatialStreams.Values)
            {
                try { s.Dispose(); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error disposing spatial stream during device rescan");
                }
            }
            // Cleared so that RegisterSpatialPlayer's GetOrAdd builds new streams against the new
            // indices instead of returning disposed ones.
            _spatialStreams.Clear();

            // Stop and dispose the local output stream BEFORE re-initializing. PortAudio's Terminate/Initialize
            // cycle invalidates every outstanding PaStream handle; calling Pa_StopStream on a stale handle
            // under the new enumeration is undefined.
            StopOutput();

            try
            {
                lock (PortAudioGate.Lock)
                {
                    if (_portAudioInitialized)
                    {
                        try
                        {
                            PortAudioSharp.PortAudio.Terminate();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "PortAudio.Terminate failed during rescan");
                        }

                        _portAudioInitialized = false;
                    }

                    PortAudioSharp.PortAudio.Initialize();
                    _portAudioInitialized = true;
                }

                _logger.LogInformation("PortAudio re-initialized (device rescan)");
                LogAvailableDevices();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to re-initialize PortAudio during device rescan");
                Health.SetUnhealthy($"Audio rescan failed: {ex.Message}");
                // Returns with Rescanning cleared by finally. The mixers stopped above are not
                // restarted, and no output is open.
                return false;
            }

            // Resolve a device to reopen — prefer the previously-selected name if it's still present
            // under a new index, otherwise fall back to the system default.
            int targetIndex = -1;
            if (!string.IsNullOrEmpty(previousName))
            {
                for (int i = 0; i < PortAudioSharp.PortAudio.DeviceCount; i++)
                {
                    try
                    {
                        var info = PortAudioSharp.PortAudio.GetDeviceInfo(i);
                        // Matching uses the exact name only, because indices change across
                        // re-initialization.
                        if (info.maxOutputChannels > 0 && info.name == previousName)
                        {
                            targetIndex = i;
                            break;
                        }
                    }
                    catch { }
                }
            }
            if (targetIndex < 0)
            {
                targetIndex = PortAudioSharp.PortAudio.DefaultOutputDevice;
            }

            if (targetIndex < 0)
            {
                // No output devices at all. On headless hosts this is normal — the operator
                // simply directs cartwall audio at network sinks instead.
                Health.SetUnhealthy("No local audio device — that's OK. Skip hearing on this box, or send cartwall SFX to a network audio device (AES67, ST2110, Sonos, garden speaker, etc.) under I/O.");
                return false;
            }

            // The mixers below are restarted whether this succeeds or not.
            var result = StartOutput(targetIndex);
            if (result)
            {
                Health.SetHealthy();
            }
            else
            {
                Health.SetUnhealthy("Failed to open audio device after rescan.");
            }

            // Reopen virtual mixer endpoints that pointed at the old PortAudio stream (now disposed).
            foreach (var mx in recoveryMixers)
            {
                try
                {
                    mx.StartPlayback();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Mixer '{Id}' failed to reopen after device rescan", mx.OutputEndpointId);
                }
            }

            return result;
        }
        finally
        {
            Rescanning = false;
        }
        }
    }

    /// <summary>
    /// Play a test tone on the specified device. Optionally target a specific channel (0-based) for
    /// multi-channel interfaces. Pass <c>null</c> for <paramref name="channel"/> to duplicate on all channels.
    /// </summary>
    public async Task<bool> PlayTestToneAsync(int? deviceIndex = null, int? channel = null, CancellationToken cancellationToken = default)
    {
        if (!_portAudioInitialized)
        {
            return false;
        }

        // Falls back to the current engine device and then to the system default. A value of -1
        // reaching GetDeviceInfo throws, and the catch returns false.
        var targetDevice = deviceIndex ?? CurrentDeviceIndex;
        if (targetDevice < 0)
        {
            targetDevice = PortAudioSharp.PortAudio.DefaultOutputDevice;
        }

        try
        {
            var info = PortAudioSharp.PortAudio.GetDeviceInfo(targetDevice);
            if (info.maxOutputChannels <= 0)
            {
                return false;
            }

            _logger.LogInformation("Playing test tone on device: {Device} (channel: {Channel})", info.name, channel?.ToString() ?? "all");

            var testSamples = GenerateChimeSequence(SampleRate, 1.5f);
            var sampleIndex = 0;
            // Capped at 8 channels. A targetChannel at or above this count is never matched, so
            // that request plays silence.
            var outputChannels = Math.Min(info.maxOutputChannels, 8);
            var targetChannel = channel;

            var callback = new PortAudioSharp.Stream.Callback(
                (nint input, nint output, uint frameCount, ref PortAudioSharp.StreamCallbackTimeInfo timeInfo,
                 PortAudioSharp.StreamCallbackFlags statusFlags, nint userData) =>
                {
                    // Allocates on every callback. This is a short-lived test stream, separate
                    // from the engine mix.
                    var outputFloat = new float[(int)frameCount * outputChannels];

                    for (int i = 0; i < (int)frameCount; i++)
                    {
                        // sampleIndex is advanced on the audio thread and polled by the wait loop
                        // below without synchronization. The loop only needs to see it reach the
                        // end eventually.
                        var sample = sampleIndex < testSamples.Length ? testSamples[sampleIndex++] : 0f;

                        for (int ch = 0; ch < outputChannels; ch++)
                        {
                            // If targeting a specific channel, only send to that channel; otherwise duplicate across all.
                            if (targetChannel.HasValue)
                            {
                                outputFloat[i * outputChannels + ch] = ch == targetChannel.Value ? sample : 0f;
                            }
                            else
                            {
                                outputFloat[i * outputChannels + ch] = sample;
                            }
                        }
                    }

                    Marshal.Copy(outputFloat, 0, output, outputFloat.Length);

                    return sampleIndex >= testSamples.Length
                        ? PortAudioSharp.StreamCallbackResult.Complete
                        : PortAudioSharp.StreamCallbackResult.Continue;
                });

            var outputParams = new PortAudioSharp.StreamParameters
            {
                device = targetDevice,
                channelCount = outputChannels,
                sampleFormat = PortAudioSharp.SampleFormat.Float32,
                suggestedLatency = info.defaultLowOutputLatency
            };

            var testStream = new PortAudioSharp.Stream(
                inParams: null,
                outParams: outputParams,
                sampleRate: SampleRate,
                framesPerBuffer: 512,
                streamFlags: PortAudioSharp.StreamFlags.ClipOff,
                callback: callback,
                userData: IntPtr.Zero);

            try
            {
                testStream.Start();

                // Wait for test tone to complete
                while (!cancellationToken.IsCancellationRequested && sampleIndex < testSamples.Length)
                {
                    await Task.Delay(50, cancellationToken);
                }
            }
            finally
            {
                // Runs on cancellation or completion alike, so the device is released even when
                // the wait is cut short.
                PortAudioStreams.SafeStopAndDispose(testStream);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to play test tone on device {Device}", targetDevice);
            return false;
        }
    }

    /// <summary>
    /// Generates a pleasant 4-note ascending chime sequence: C5, E5, G5, C6
    /// Each note has a bell-like envelope (quick attack, long decay) for a gentle but bright tone.
    /// </summary>
    private static float[] GenerateChimeSequence(int sampleRate, float durationSeconds)
    {
        // 1.5 s at 48 kHz is 72000 mono samples. The last note starts at 0.45 s and lasts 1.0 s,
        // so it ends at 1.45 s, inside the buffer.
        var samples = new float[(int)(sampleRate * durationSeconds)];
        var notes = new float[] { 523.25f, 659.25f, 783.99f, 1046.50f }; // C5, E5, G5, C6
        var noteTiming = new float[] { 0.0f, 0.15f, 0.3f, 0.45f };       // Start times in seconds
        var noteLength = new float[] { 0.8f, 0.7f, 0.6f, 1.0f };          // Note durations

        for (int i = 0; i < samples.Length; i++)
        {
            var time = i / (float)sampleRate;
            float sample = 0;

            // Process each note in the sequence
            for (int n = 0; n < notes.Length; n++)
            {
                var noteStart = noteTiming[n];
                var noteDuration = noteLength[n];

                if (time >= noteStart && time < noteStart + noteDuration)
                {
                    var noteTime = time - noteStart;
                    var freq = notes[n];

                    // Bell-like envelope: fast attack, decay to sustain, linear release
                    float envelope;
                    var attackTime = 0.01f;  // 10ms attack
                    var peakTime = 0.1f;     // 100ms decay to sustain
                    var sustainLevel = 0.6f;
                    var releaseTime = 0.3f;

                    if (noteTime < attackTime)
                    {
                        // Quick attack
                        envelope = noteTime / attackTime;
                    }
                    else if (noteTime < attackTime + peakTime)
                    {
                        // Decay from peak toward the sustain level
                        envelope = 1.0f - (1.0f - sustainLevel) * ((noteTime - attackTime) / peakTime);
                    }
                    else if (noteTime < noteDuration - releaseTime)
                    {
                        // Sustain at moderate level
                        envelope = sustainLevel;
                    }
                    else
                    {
                        // Release
                        var releaseProgress = (noteTime - (noteDuration - releaseTime)) / releaseTime;
                        // Reaches zero exactly at noteDuration, so a note ends without a step,
                        // since the time test above excludes noteDuration itself.
                        envelope = sustainLevel * (1.0f - releaseProgress);
                    }

                    // Bell sound: fundamental + harmonics with decay
                    var fundamental = MathF.Sin(2 * MathF.PI * freq * noteTime);
                    var harmonic1 = 0.5f * MathF.Sin(2 * MathF.PI * freq * 2 * noteTime);  // 2nd harmonic
                    var harmonic2 = 0.25f * MathF.Sin(2 * MathF.PI * freq * 3 * noteTime); // 3rd harmonic
                    var bellDecay = MathF.Exp(-3.0f * noteTime); // Bell-like decay

                    // The peak is 0.3 * (1 + 0.5 + 0.25) = 0.525 per note. Overlapping notes can
                    // sum past 1, which the clamp below catches.
                    sample += (0.3f * envelope * bellDecay) * (fundamental + harmonic1 + harmonic2);
                }
            }

            samples[i] = Math.Clamp(sample, -1.0f, 1.0f);
        }

        return samples;
    }

    /// <summary>
    /// Create a new audio player for a file
    /// </summary>
    public AudioPlayer CreatePlayer(string filePath)
    {
        var player = new AudioPlayer(filePath, _options);
        // Registered immediately, so the audio callbacks can reach the player as soon as its state
        // becomes Playing.
        _players[player.Id] = player;

        player.PlaybackEnded += (s, e) =>
        {
            // Keep looping players, remove one-shot players after they complete
            // Caller is responsible for cleanup if needed
        };

        return player;
    }

    /// <summary>
    /// Create a streaming player that can be fed audio block-by-block via WriteAudioBlock.
    /// </summary>
    public AudioPlayer CreateStreamingPlayer()
    {
        var player = AudioPlayer.CreateStreaming(_options);
        _players[player.Id] = player;
        return player;
    }

    /// <summary>
    /// Get a player by ID
    /// </summary>
    public AudioPlayer? GetPlayer(Guid id)
    {
        return _players.TryGetValue(id, out var player) ? player : null;
    }

    /// <summary>
    /// Remove a player (stops playback and disposes). Also drops any fan-out cache.
    /// </summary>
    public bool RemovePlayer(Guid id)
    {
        // The cache is dropped even when no player exists, so a stale cache cannot outlive its
        // player.
        _fanOutCaches.TryRemove(id, out _);
        if (_players.TryRemove(id, out var player))
        {
            player.Stop();
            player.Dispose();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Get all active (playing) players. Includes both audio-only and video+audio.
    /// </summary>
    public IEnumerable<AudioPlayer> GetActivePlayers() =>
        _players.Values.Where(p => p.State != AudioPlayerState.Stopped);

    /// <summary>
    /// Stop all playing audio
    /// </summary>
    public void StopAllPlayers()
    {
        foreach (var player in _players.Values)
        {
            player.Stop();
        }
    }

    /// <summary>
    /// Register a player that has spatial routing enabled.
    /// Opens a per-device PortAudio stream bound to the spatial player's target device.
    /// </summary>
    public bool RegisterSpatialPlayer(Guid modelPlayerId, AudioPlayer audioPlayer, string deviceId, int requiredChannels, SpatialAudioRouter router)
    {
        // Recorded before any early return, so the master callback skips this player from now on
        // even when no device stream is opened.
        _spatialPlayerIds[audioPlayer.Id] = modelPlayerId;

        if (string.IsNullOrEmpty(deviceId) || !_portAudioInitialized)
        {
            return true; // will mix via master stream with channel routing
        }

        var deviceIndex = FindDeviceIndex(deviceId);
        if (deviceIndex < 0)
        {
            _logger.LogWarning("Spatial device {Device} not found, using default", deviceId);
            deviceIndex = PortAudioSharp.PortAudio.DefaultOutputDevice;
        }

        // One stream per device id. A later player on the same device reuses it, and the channel
        // count and router of the first registration win.
        var stream = _spatialStreams.GetOrAdd(deviceId, _ =>
        {
            var ds = new SpatialDeviceStream(deviceId, deviceIndex, requiredChannels, router, this, _logger);
            ds.Start();
            return ds;
        });

        stream.AddPlayer(modelPlayerId, audioPlayer);
        return true;
    }

    /// <summary>
    /// Unregister a spatial player.
    /// </summary>
    public void UnregisterSpatialPlayer(Guid audioPlayerId)
    {
        _spatialPlayerIds.TryRemove(audioPlayerId, out _);

        foreach (var (deviceId, stream) in _spatialStreams)
        {
            stream.RemovePlayer(audioPlayerId);
        }
    }

    /// <summary>
    /// Resolve a PortAudio device index from a device ID or name string.
    /// </summary>
    public int ResolveDeviceIndex(string deviceIdOrName) => FindDeviceIndex(deviceIdOrName);

    private bool StartOutput(int? deviceIndex = null)
    {
        lock (_streamLock)
        {
            // Returns true while a stream already exists, even if it is on a different device.
            // Callers that switch devices must call StopOutput first.
            if (_outputStream != null)
            {
                return true;
            }

            var device = deviceIndex ?? PortAudioSharp.PortAudio.DefaultOutputDevice;
            PortAudioSharp.DeviceInfo deviceInfo;
            try
            {
                deviceInfo = PortAudioSharp.PortAudio.GetDeviceInfo(device);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get device info for device {Index}", device);
                return false;
            }

            _logger.LogInformation("Starting audio output on device: {DeviceName} (index {Index})",
                deviceInfo.name, device);

            // Stereo-only output.
            var outputParams = new PortAudioSharp.StreamParameters
            {
                device = device,
                channelCount = Channels,
                sampleFormat = PortAudioSharp.SampleFormat.Float32,
                suggestedLatency = _options.PreferHighDeviceLatency
                    ? deviceInfo.defaultHighOutputLatency
                    : deviceInfo.defaultLowOutputLatency,
            };

            // Try low latency then fallback to high latency if device open fails
            var latenciesToTry = _options.PreferHighDeviceLatency
                ? new[] { deviceInfo.defaultHighOutputLatency }
                : new[] { deviceInfo.defaultLowOutputLatency, deviceInfo.defaultHighOutputLatency };

            foreach (var latency in latenciesToTry)
            {
                try
                {
                    outputParams.suggestedLatency = latency;
                    _outputStream = new PortAudioSharp.Stream(
                        inParams: null,
                        outParams: outputParams,
                        sampleRate: SampleRate,
                        framesPerBuffer: (uint)FramesPerBuffer,
                        streamFlags: PortAudioSharp.StreamFlags.ClipOff,
                        callback: AudioCallback,
                        userData: IntPtr.Zero);

                    _outputStream.Start();
                    // Device index and name are set only once Start has succeeded, so a failed
                    // attempt leaves them unchanged.
                    CurrentDeviceIndex = device;
                    CurrentDeviceName = deviceInfo.name;
                    _logger.LogInformation("Audio output started: {SampleRate}Hz, {Channels}ch, {BufferSize} frames, latency {Latency:F3}s",
                        SampleRate, Channels, FramesPerBuffer, latency);
                    return true;
                }
                catch (PortAudioSharp.PortAudioException ex)
                {
                    _logger.LogWarning("Failed to open stream with latency {Latency:F3}s: {Error}", latency, ex.Message);
                    // Clears the partly built stream so the next latency attempt, and the
                    // IsRunning check, start from null.
                    PortAudioStreams.SafeDispose(_outputStream);
                    _outputStream = null;
                }
            }

            _logger.LogError("Failed to start audio output on device '{Device}'. On macOS, ensure DalleNix has microphone permissions (System Settings > Privacy & Security > Microphone). Try selecting a different device via the Diagnostics page.", deviceInfo.name);
            return false;
        }
    }

    private void StopOutput()
    {
        lock (_streamLock)
        {
            if (_outputStream == null)
            {
                return;
            }

            PortAudioStreams.SafeStopAndDispose(_outputStream);
            _outputStream = null;
            // -1 and null mark no device open. PlayTestToneAsync then falls back to the default
            // device.
            CurrentDeviceIndex = -1;
            CurrentDeviceName = null;
            _logger.LogInformation("Audio output stopped");
        }
    }

    /// <summary>
    /// Runs on PortAudio's native audio thread once per buffer. It must fill exactly frameCount * 2
    /// floats at output, because the stream was opened as stereo Float32, and it must never let an
    /// exception escape.
    /// </summary>
    private StreamCallbackResult AudioCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        // This runs on a native audio thread. Any exception that escapes would crash the process.
        // Wrap in try/catch and keep the stream alive on unexpected errors.
        try
        {
            var outputSamples = (int)frameCount * Channels; // stereo

            // Reuse buffer — only reallocate if frameCount exceeds previous capacity.
            if (_mixBuffer.Length < outputSamples)
            {
                // Grows only and never shrinks, so after the first callback at the largest
                // frameCount there are no further allocations. The field is reassigned without a
                // lock; only the audio callback touches it.
                _mixBuffer = new float[outputSamples];
            }
            var mixBuffer = _mixBuffer;
            // Clears only the part used in this callback, because players add into the buffer with
            // FillBuffer rather than overwrite it. Leftover data from a larger earlier callback
            // beyond outputSamples is never copied out.
            Array.Clear(mixBuffer, 0, outputSamples);

            // Mix ALL playing audio (audio-only and video/audio) — skip spatially-routed players.
            // Restricted to players bound to main-engine sinks; other sinks mix in their own callbacks.
            foreach (var player in _players.Values)
            {
                try
                {
                    if (player.State != AudioPlayerState.Playing) continue;
                    // Spatially routed players are mixed by their own SpatialDeviceStream or by
                    // MixForNetworkSink. Adding them here would play them twice.
                    if (_spatialPlayerIds.ContainsKey(player.Id)) continue;
                    // Players bound to other sinks are pulled by those sinks' own callbacks.
                    // Because FillBuffer advances the player, mixing them here would also take
                    // their samples away from the sink they belong to.
                    if (!AudioSinkIds.IsMainEngineSinkId(player.OutputSinkId)) continue;

                    player.FillBuffer(mixBuffer, 0, outputSamples);
                }
                catch
                {
                    // Individual player errors must not crash the mix
                }
            }

            // Apply master volume, mute, and soft clip.
            var masterGain = _masterMuted ? 0f : _masterVolume;
            for (int i = 0; i < outputSamples; i++)
            {
                mixBuffer[i] *= masterGain;
                // SoftClip leaves the range -1..1 unchanged and bends only overshoot. Summed
                // players can exceed 1.0, and the stream is opened with ClipOff, so nothing
                // downstream clamps the samples.
                mixBuffer[i] = SoftClip(mixBuffer[i]);
            }

            Marshal.Copy(mixBuffer, 0, output, outputSamples);

            return StreamCallbackResult.Continue;
        }
        catch (Exception ex)
        {
            // Write silence on error and keep the stream alive
            try
            {
                // Rebuilt from frameCount instead of reusing _mixBuffer, because the buffer may be
                // the thing that failed. Silence is written so the device never plays whatever was
                // left in the native buffer.
                var len = (int)frameCount * Channels;
                var silence = new float[len];
                Marshal.Copy(silence, 0, output, len);
            }
            catch { }

            try
            {
                Console.Error.WriteLine($"[audio] AudioCallback exception: {ex}");
            }
            catch { }

            // Continue is returned even after an error, so one bad buffer costs a single silent
            // block instead of stopping the stream until the next StartOutput.
            return StreamCallbackResult.Continue;
        }
    }

    /// <summary>
    /// Composes the "service failed to start" diagnostic for a DllNotFoundException thrown
    /// from <c>PortAudio.Initialize</c>, with a per-OS guidance block. On Windows the most
    /// common cause on a fresh server is a missing Microsoft VC++ 2015-2022 redistributable;
    /// without it even our bundled (and correctly placed) PortAudio x64 DLL fails to load with
    /// exactly this exception. We surface that explicitly so the operator knows what to install.
    /// </summary>
    private static string ComposeDllLoadDiagnostic(DllNotFoundException ex)
    {
        // Anything other than Windows, Linux or macOS gets the generic message with no install
        // guidance.
        var os = OperatingSystem.IsWindows() ? HostOs.Windows
            : OperatingSystem.IsLinux() ? HostOs.Linux
            : OperatingSystem.IsMacOS() ? HostOs.MacOs
            : HostOs.Other;

        return ComposeDllLoadDiagnosticFor(os, ex.Message);
    }

    /// <summary>
    /// Test seam: deterministic format every flavour of diagnostic message so the
    /// regression tests can lock down the per-OS guidance without needing to actually
    /// trigger a DllNotFoundException on the test host.
    /// </summary>
    internal enum HostOs { Windows, Linux, MacOs, Other }

    internal static string ComposeDllLoadDiagnosticFor(HostOs os, string underlyingMessage)
    {
        switch (os)
        {
            case HostOs.Windows:
                return "PortAudio could not load on Windows. On a fresh Windows install this is " +
                       "almost always because the Microsoft Visual C++ 2015-2022 Redistributable " +
                       "(vcruntime140.dll) isn't present. Install it from " +
                       "https://aka.ms/vs/17/release/vc_redist.x64.exe and restart DalleNix. " +
                       $"(Underlying error: {underlyingMessage})";

            case HostOs.Linux:
                return "PortAudio could not load on Linux. Make sure libportaudio is installed " +
                       "(e.g. `sudo apt-get install libportaudio2`). " +
                       $"(Underlying error: {underlyingMessage})";

            case HostOs.MacOs:
                return "PortAudio could not load on macOS. The bundled libportaudio.dylib may " +
                       "have been quarantined by Gatekeeper. Run " +
                       "`xattr -dr com.apple.quarantine /path/to/dallenix` and try again. " +
                       $"(Underlying error: {underlyingMessage})";

            default:
                return $"Audio system initialization failed: {underlyingMessage}";
        }
    }

    /// <summary>
    /// Soft clipping using an asymptotic function.
    /// </summary>
    public static float SoftClip(float sample)
    {
        if (sample > 1.0f)
            return 1.0f - 1.0f / (sample + 1.0f);
        if (sample < -1.0f)
            return -1.0f + 1.0f / (-sample + 1.0f);
        return sample;
    }

    /// <summary>
    /// Mix contributing audio players into a multi-channel local PortAudio buffer for a specific
    /// local sink endpoint (e.g. "headphone"). Used by <see cref="TelreLia.Io.Audio.Mixing.LocalPortAudioSinkManager"/>.
    /// Contributors are resolved from <see cref="AudioPlayer.OutputSinkId"/> and optional
    /// <c>fanout:a,b</c> lists.
    ///
    /// Optional per-player <see cref="AudioPlayer.ChannelRouting"/> (the same Dante-matrix
    /// surface used by the AES67/ST2110 pipelines) accepts multi-dot rules that broadcast
    /// each source channel to every dest channel that has a dot — e.g. a stereo cart routed
    /// to physical 1+2 via two dots per source channel gives "stereo cart out on 1+2". Without
    /// a matrix, each player contributes L→0, R→1 in its source-channel slot (the historical
    /// behaviour every existing caller depends on).
    /// </summary>
    public int MixIntoLocalSink(string sinkId, float[] output, int offset, int count, int outputChannels)
    {
        // count must hold at least one full frame. With outputChannels = 6 and count = 5 there
        // would be zero frames, so the method returns 0 and adds nothing to output.
        if (string.IsNullOrEmpty(sinkId) || outputChannels < 1 || count < outputChannels)
        {
            return 0;
        }

        // Returns before touching output. This method only adds into output and never clears it,
        // so muting relies on the caller having zeroed the buffer.
        if (_masterMuted)
        {
            return 0;
        }

        // Any remainder that is not a whole frame is ignored. The stereo temp buffer holds two
        // samples per frame whatever the sink's channel count is, for example 256 frames of
        // 8-channel output need 512 temp floats.
        int frames = count / outputChannels;
        int stereoSamples = frames * 2;
        if (_localSinkStereoTemp == null || _localSinkStereoTemp.Length < stereoSamples)
        {
            _localSinkStereoTemp = new float[stereoSamples];
        }

        int contributors = 0;
        float sinkPeak = 0f;
        int activeDestMask = 0;
        // The volume is read once, so every player in this pass gets the same gain even if
        // MasterVolume changes mid-mix.
        var masterGain = _masterVolume;

        foreach (var player in _players.Values)
        {
            try
            {
                if (player.State != AudioPlayerState.Playing) continue;
                if (_spatialPlayerIds.ContainsKey(player.Id)) continue;

                bool matched = string.Equals(player.OutputSinkId, sinkId, StringComparison.Ordinal);
                // "fanout:a,b" is split on commas and each part is compared ordinally and
                // case-sensitively, with no trimming. "fanout:a, b" would therefore not match sink
                // "b".
                if (!matched && (player.OutputSinkId?.StartsWith("fanout:", StringComparison.Ordinal) ?? false))
                {
                    foreach (var part in player.OutputSinkId!.Substring("fanout:".Length).Split(','))
                    {
                        if (string.Equals(part, sinkId, StringComparison.Ordinal))
                        {
                            matched = true;
                            break;
                        }
                    }
                }
                if (!matched) continue;

                var stereoTemp = _localSinkStereoTemp!;
                Array.Clear(stereoTemp, 0, stereoSamples);
                var routing = player.ChannelRouting;
                // ChannelRouting is for the network-AoIP path (which works in 64-ch space and is
                // 0-indexed from that perspective); for local PortAudio sinks it would mis-route
                // into the wrong physical channels. Suspend it while the player fills our temp
                // buffer, then restore — restoration isn't concurrency-safe, but no other code
                // path reads ChannelRouting while the audio thread is mid-callback.
                player.ChannelRouting = null;
                try
                {
                    if (player.OutputSinkId?.StartsWith("fanout:", StringComparison.Ordinal) ?? false)
                    {
                        // Fan-out players share one cached segment across all their sinks, so the
                        // player is read once per cadence. If FillBuffer were called per sink,
                        // each sink would take a different slice of the audio.
                        var cache = _fanOutCaches.GetOrAdd(player.Id, _ => new FanOutSampleCache());
                        var seg = cache.GetOrFill(player, stereoSamples, sinkId);
                        // Copies at most stereoSamples. If the segment is shorter, the tail of
                        // stereoTemp stays at the zeros written by the Clear above.
                        Array.Copy(seg, 0, stereoTemp, 0, Math.Min(seg.Length, stereoSamples));
                    }
                    else
                    {
                        player.FillBuffer(stereoTemp, 0, stereoSamples);
                    }
                }
                finally
                {
                    // Restored in finally so that a throwing FillBuffer or cache fill cannot leave
                    // the player with its routing removed.
                    player.ChannelRouting = routing;
                }

                // On this path master volume is applied per player and there is no SoftClip. Any
                // clipping of the summed output is left to the caller.
                if (masterGain != 1f)
                {
                    for (int i = 0; i < stereoSamples; i++)
                        stereoTemp[i] *= masterGain;
                }

                // No matrix → historical behaviour: source-L into dest 0, source-R into dest 1.
                // With a matrix → matrix-driven distribution. Iterate source channels and consult
                // the routing for where each one wants to go. Multi-dot rules naturally fan out
                // (stereo cart broadcast to both physical channels). Empty rule list = source is
                // intentionally muted on this sink.
                var matrix = routing;
                for (int f = 0; f < frames; f++)
                {
                    float sL = stereoTemp[f * 2];
                    float sR = stereoTemp[f * 2 + 1];

                    if (matrix == null)
                    {
                        if (outputChannels >= 1)
                        {
                            output[offset + f * outputChannels + 0] += sL;
                            sinkPeak = Math.Max(sinkPeak, Math.Abs(sL));
                            // The mask records which destination channels received signal, for the
                            // throttled log below. Bits above 31 are not representable, which is
                            // why ScatterSource caps them.
                            activeDestMask |= (1 << 0);
                        }
                        if (outputChannels >= 2)
                        {
                            output[offset + f * outputChannels + 1] += sR;
                            sinkPeak = Math.Max(sinkPeak, Math.Abs(sR));
                            activeDestMask |= (1 << 1);
                        }
                    }
                    else
                    {
                        ScatterSource(matrix, srcCh: 0, sample: sL, output, offset, f, outputChannels, ref sinkPeak, ref activeDestMask);
                        ScatterSource(matrix, srcCh: 1, sample: sR, output, offset, f, outputChannels, ref sinkPeak, ref activeDestMask);
                    }
                }

                contributors++;
            }
            catch
            {
                // skip
            }
        }

        // The log is throttled to once every 2 s, and only when the peak is above about -60 dBFS
        // (0.001), so a silent or idle sink does not flood the console from the audio thread.
        if (contributors > 0 && sinkPeak > 0.001f &&
            (DateTime.UtcNow - _lastLocalSinkLog).TotalSeconds >= 2)
        {
            _lastLocalSinkLog = DateTime.UtcNow;
            Console.WriteLine(
                $"[AudioEngine] MixIntoLocalSink '{sinkId}' contributors={contributors} " +
                $"peak={sinkPeak:F3} outCh={outputChannels} destMask=0x{activeDestMask:X}");
        }

        return contributors;
    }

    /// <summary>
    /// Distribute one source-channel sample across all dest channels its rule says it goes to.
    /// A source channel with multiple enabled dest cells fans out (broadcast); a source channel
    /// with no enabled cells contributes nothing (intentional mute).
    /// </summary>
    private static void ScatterSource(
        System.Collections.Generic.Dictionary<int, int[]> routing,
        int srcCh,
        float sample,
        float[] output,
        int offset,
        int frame,
        int outputChannels,
        ref float peak,
        ref int activeDestMask)
    {
        // A source channel with no rule, or a null list, contributes nothing. An empty dests array
        // gives the same result, and that is the intentional mute described in the summary.
        if (!routing.TryGetValue(srcCh, out var dests) || dests == null) return;
        foreach (var d in dests)
        {
            // Destinations outside the sink's channel count are dropped instead of wrapping, so a
            // 64-channel matrix can be used on a 2-channel sink without indexing out of range.
            if (d < 0 || d >= outputChannels) continue;
            output[offset + frame * outputChannels + d] += sample;
            peak = Math.Max(peak, Math.Abs(sample));
            // Shifting by 32 or more would wrap in C#, so destinations from 32 upward still mix
            // but are left out of the diagnostic mask.
            if (d < 32) activeDestMask |= (1 << d);
        }
    }

    // One scratch buffer per audio thread, so concurrent sink callbacks never share it.
    [ThreadStatic]
    private static float[]? _localSinkStereoTemp;
    private DateTime _lastLocalSinkLog = DateTime.MinValue;

    /// <summary>
    /// Mix audio for a named network sink. Called by network output services
    /// (Dante, AES67, ST2110, Sonos) from their own thread.
    /// Only mixes players whose OutputSinkId matches (directly or via a fan-out list)
    /// and spatially-routed players with a speaker on this sink.
    /// </summary>
    public int MixForNetworkSink(string sinkId, float[] output, int offset, int count)
    {
        if (string.IsNullOrEmpty(sinkId)) return 0;

        // Unlike MixIntoLocalSink, this method owns the whole output range. It clears the range
        // first and then applies master gain and clipping itself.
        Array.Clear(output, offset, count);
        int contributors = 0;

        foreach (var player in _players.Values)
        {
            try
            {
                if (player.State != AudioPlayerState.Playing) continue;

                // Speaker-managed players are mixed through the fan-out sample cache, scaled by the
                // level their spatial routing assigned to the first speaker on THIS sink.
                if (_spatialPlayerIds.TryGetValue(player.Id, out var spatialPlayerId))
                {
                    var spatialRouter = this.SpatialRouter;
                    if (spatialRouter is null) continue;
                    var stateOpt = spatialRouter.GetPlayerState(spatialPlayerId);
                    if (stateOpt is not { } state) continue;

                    var info = state.SpeakerInfo;
                    var levels = state.Levels;
                    foreach (var (speakerId, speaker) in info)
                    {
                        if (!string.Equals(speaker.DeviceId, sinkId, StringComparison.OrdinalIgnoreCase)) continue;
                        // A level below 0.0001 (about -80 dB) is treated as off. Only the first
                        // matching speaker on this sink contributes, because of the break below,
                        // so a second speaker on the same device is not added again.
                        if (!levels.TryGetValue(speakerId, out var level) || level < 0.0001) continue;

                        // Downmix the stereo fan-out segment to mono, scaled by this speaker's level.
                        var seg = _fanOutCaches.GetOrAdd(player.Id, _ => new FanOutSampleCache()).GetOrFill(player, count, sinkId);
                        var gain = (float)level;
                        // count is taken as interleaved stereo. If count is odd, the last sample
                        // is left at the zero from the Clear above.
                        for (int i = 0; i < count / 2; i++)
                        {
                            // Averaging L and R keeps the level of a mono source. For example L =
                            // 0.8 and R = 0.2 at level 0.5 gives 0.25 on both channels.
                            float mix = ((seg[i * 2] + seg[i * 2 + 1]) * 0.5f) * gain;
                            output[offset + i * 2] += mix;
                            output[offset + i * 2 + 1] += mix;
                        }
                        contributors++;
                        break;
                    }
                    // Spatial players never fall through to the sink-id matching, even when no
                    // speaker of theirs is on this sink.
                    continue;
                }

                // Check fanout first: "fanout:A,B" means send to all listed sinks
                if (player.OutputSinkId?.StartsWith("fanout:", StringComparison.Ordinal) ?? false)
                {
                    var sinks = player.OutputSinkId.Substring("fanout:".Length).Split(',');
                    bool matches = false;
                    foreach (var s in sinks)
                    {
                        if (string.Equals(s, sinkId, StringComparison.Ordinal))
                        {
                            matches = true;
                            break;
                        }
                    }
                    if (!matches) continue;

                    // Use cached buffer — only one FillBuffer call per player per output cadence
                    // regardless of how many fan-out sinks the player is listed on.
                    var cache = _fanOutCaches.GetOrAdd(player.Id, _ => new FanOutSampleCache());
                    var fanSeg = cache.GetOrFill(player, count, sinkId);
                    for (int i = 0; i < count; i++)
                        output[offset + i] += fanSeg[i];
                    contributors++;
                    continue;
                }

                // Single-sink path: must match exactly OutputSinkId
                if (!string.Equals(player.OutputSinkId, sinkId, StringComparison.Ordinal)) continue;

                // An exact single-sink match pulls directly from the player, which advances its
                // position. The player must therefore be listed on only one sink.
                player.FillBuffer(output, offset, count);
                contributors++;
            }
            catch
            {
                // skip
            }
        }

        // Drain test-tone injections for this sink (U2U loopback testing)
        if (_sinkInjections.TryGetValue(sinkId, out var injection))
        {
            // Allocates on every call while an injection is pending. Drain returns fewer than
            // count once the tone runs out, and only that many samples are added.
            var injected = new float[count];
            var drained = injection.Drain(injected, 0, count);
            for (int i = 0; i < drained; i++)
                output[offset + i] += injected[i];
            // The entry is removed once fully played, so later calls skip the lookup cost. A new
            // injection for the same sink replaces any partly drained one.
            if (injection.IsDrained) _sinkInjections.TryRemove(sinkId, out _);
        }

        // Apply master volume and soft clip
        var masterGain = _masterMuted ? 0f : _masterVolume;
        for (int i = 0; i < count; i++)
        {
            output[offset + i] *= masterGain;
            output[offset + i] = SoftClip(output[offset + i]);
        }

        return contributors;
    }

    private int FindDeviceIndex(string deviceIdOrName)
    {
        // Empty, "default" and "default_output" all mean the system default output. It can be -1
        // when there is none.
        if (string.IsNullOrEmpty(deviceIdOrName) || deviceIdOrName == "default" || deviceIdOrName == "default_output")
        {
            return PortAudioSharp.PortAudio.DefaultOutputDevice;
        }

        // A numeric string is taken as an index even if that device has no output channels.
        if (int.TryParse(deviceIdOrName, out var index) && index >= 0 && index < PortAudioSharp.PortAudio.DeviceCount)
        {
            return index;
        }

        for (int i = 0; i < PortAudioSharp.PortAudio.DeviceCount; i++)
        {
            var info = PortAudioSharp.PortAudio.GetDeviceInfo(i);
            if (info.maxOutputChannels > 0 &&
                (info.name.Replace(" ", "_").ToLowerInvariant() == deviceIdOrName.ToLowerInvariant() ||
                 info.name.Equals(deviceIdOrName, StringComparison.OrdinalIgnoreCase)))
            {
                return i;
            }
        }

        _logger.LogWarning("Device {DeviceId} not found, using default output", deviceIdOrName);
        return PortAudioSharp.PortAudio.DefaultOutputDevice;
    }

    private void LogAvailableDevices()
    {
        _logger.LogInformation("Available audio devices after PortAudio init/rescan:");
        foreach (var device in GetOutputDevicesDetail())
        {
            var def = device.IsDefault ? " (default out)" : "";
            _logger.LogInformation(
                "  [{Index}] {Name} — {In}ch in / {Out}ch out{Default} ({Host})",
                device.Index, device.Name, device.MaxInputChannels, device.MaxOutputChannels, def, device.HostApi);
        }
    }

    public override void Dispose()
    {
        // Players are stopped before the output and spatial streams close, so no callback mixes a
        // player that is being disposed.
        StopAllPlayers();

        foreach (var player in _players.Values)
        {
            player.Dispose();
        }
        _players.Clear();

        foreach (var stream in _spatialStreams.Values)
        {
            stream.Dispose();
        }
        _spatialStreams.Clear();
        _spatialPlayerIds.Clear();

        StopOutput();
        // Terminate comes last, after every stream owned here has been closed, because Terminate
        // invalidates all open stream handles.
        if (_portAudioInitialized)
        {
            try
            {
                lock (PortAudioGate.Lock)
                {
                    PortAudioSharp.PortAudio.Terminate();
                }
            }
            catch { }
        }

        base.Dispose();
    }
}
