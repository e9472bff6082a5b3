using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Core;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Mixing;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio;

/// <summary>
/// Input source that captures from a local machine audio device (e.g. a USB mic).
/// Uses PortAudio via PortAudioSharp2 for cross-platform capture (Mac/Windows/Linux).
///
/// Two modes:
///  - Tap mode (preferred): the input shares the SAME physical device as a local output endpoint
///    (a "duplex" setup, e.g. the Maono AU211 GT4). If a mixer for that device exists, the input
///    subscribes (taps) the playback mixer's capture instead of opening a second, competing
///    PortAudio stream on the same device.
///  - Own-stream mode: only when no output endpoint owns the device (e.g. an input-only capture host).
/// </summary>
public sealed class LocalAudioInputEndpoint : EndpointBase, IAudioCaptureEndpoint
{
    private readonly string _deviceName;
    private readonly ILogger<LocalAudioInputEndpoint>? _logger;
    private readonly IAudioMixerRegistry? _mixers;
    private readonly IEndpointRegistry? _endpoints;
    private PortAudioSharp.Stream? _stream;
    private bool _paInitialized;
    private IDisposable? _mixerTap;

    /// <summary>List of taps (subscribers). Each injects this input's samples into a routing stack.</summary>
    private readonly List<Tap> _taps = new();
    private readonly object _tapLock = new();

    // Peak-level meter. Updated on the capture callback (own-stream) OR on the tapped mixer's
    // pump thread (duplex) — both go through ConsumeSamples(). Floats are atomic so a dashboard
    // read from another thread is always safe. Decays each buffer so the value falls after a clap.
    private float _peak;
    /// <summary>
    /// 256 matches the clamp on requested channels, so channel indices from the constructor or the
    /// open path always fit.
    /// </summary>
    private readonly float[] _channelPeak = new float[256];
    private string _openedDeviceName = "";
    private long _framesCaptured;

    /// <summary>Frames per PortAudio buffer for a dedicated capture stream (10 ms at 48 kHz).</summary>
    private const int FramesPerBuffer = 480;
    public const int SampleRate = 48000;
    int IAudioCaptureEndpoint.SampleRate => SampleRate;

    /// <summary>Device channel width requested when PortAudio opens a dedicated capture stream.</summary>
    private readonly int _requestedChannels;

    public override EndpointKind Kind => EndpointKind.Audio;
    public override EndpointDirection Direction => EndpointDirection.Recording;
    public override string ProviderType => "local-audio-input";
    public string DeviceName => _deviceName;

    /// <summary>Channels exposed — queried from device at <see cref="OpenAsync"/>.</summary>
    public int Channels { get; private set; }

    /// <summary>Last measured input peak, 0..1. Works for both own-stream and duplex-tap capture.</summary>
    public float PeakLevel => _peak;

    /// <summary>Per-channel peak (1..<see cref="Channels"/>). 0 if the channel never carried signal.</summary>
    public float ChannelPeak(int channel1Based)
    {
        // Out-of-range channels read as silence instead of throwing; Channels can change when the
        // endpoint opens or taps a mixer.
        if (channel1Based < 1 || channel1Based > Channels) return 0f;
        return _channelPeak[channel1Based - 1];
    }

    public LocalAudioInputEndpoint(
        string name,
        string deviceName = "Default",
        int channels = 1,
        ILogger<LocalAudioInputEndpoint>? logger = null,
        IAudioMixerRegistry? mixers = null,
        IEndpointRegistry? endpoints = null)
        : base(name)
    {
        _deviceName = deviceName;
        // One contiguous capture stream — no mono-collapse (AES67 ST 2110-30 needs the actual channel count).
        _requestedChannels = Math.Clamp(channels, 1, 256);
        Channels = _requestedChannels;
        _logger = logger;
        _mixers = mixers;
        _endpoints = endpoints;
    }

    /// <summary>
    /// Subscribe to samples flowing through this input.
    /// The routing engine uses this to inject vocal/intercom/talkback into source stacks.
    /// Returns an IDisposable that unsubscribes when disposed.
    /// </summary>
    public IDisposable AddTap(Action<float[], int> onSamples)
    {
        var tap = new Tap(this, onSamples);
        // Taps are added under the lock because ConsumeSamples snapshots the list from audio
        // threads.
        lock (_tapLock) _taps.Add(tap);
        return tap;
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        // Preferred path: tap the device that's already open (the duplex output mixer captures the
        // same physical unit) instead of opening a second stream on an already-claimed device.
        if (TryTapExistingMixer())
            return Task.CompletedTask;

        try
        {
            // Initialize runs under the shared gate so it cannot interleave with another
            // endpoint's open or Terminate.
            lock (PortAudioGate.Lock)
                PortAudioSharp.PortAudio.Initialize();
            // The flag is set right after Initialize, so even a failed open still has its
            // Terminate paired in CloseAsync.
            _paInitialized = true;

            int deviceIndex = FindInputDeviceIndex(_deviceName);
            if (deviceIndex < 0)
            {
                SetHealth(EndpointHealth.Failed($"Audio input device '{_deviceName}' not found"));
                return Task.CompletedTask;
            }

            // Pull the device's full channel width — no collapsing. AES67/ST 2110-30 streams
            // need the contiguous 1..N channel PCM exactly as-is on the wire, so we open at whatever the
            // device supports up to the requested count (a 16-ch interface → 16, a stereo mic → 2).
            var info = PortAudioSharp.PortAudio.GetDeviceInfo(deviceIndex);
            // The stream opens at the smaller of the requested and supported widths, with at least
            // 1 channel; e.g. a request for 8 on a 2-input mic opens 2.
            Channels = Math.Clamp(_requestedChannels, 1, Math.Max(1, info.maxInputChannels));
            // macOS low input latencies cause CoreAudio buffer-underrun static — use the high
            // suggestion there. Linux/Windows defaultLowInputLatency is more responsive.
            bool isMacOs = OperatingSystem.IsMacOS();
            var inputParams = new PortAudioSharp.StreamParameters
            {
                device = deviceIndex,
                channelCount = Channels,
                sampleFormat = PortAudioSharp.SampleFormat.Float32,
                suggestedLatency = isMacOs ? info.defaultHighInputLatency : info.defaultLowInputLatency
            };

            _stream = new PortAudioSharp.Stream(
                inputParams,
                null,
                SampleRate,
                (uint)FramesPerBuffer,
                PortAudioSharp.StreamFlags.ClipOff,
                CaptureCallback,
                IntPtr.Zero);

            _stream.Start();
            IsOpen = true;
            _openedDeviceName = info.name;
            _peak = 0f;
            // Meters and counters are reset so a reopen never shows levels from an earlier
            // session.
            Array.Clear(_channelPeak);
            Interlocked.Exchange(ref _framesCaptured, 0);

            SetHealth(EndpointHealth.Healthy(
                $"Capturing from {info.name} ({Channels}ch @ {SampleRate / 1000} kHz)"));

            _logger?.LogInformation(
                "Audio input started on {Device} ({Channels}ch)",
                info.name, Channels);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start audio input '{Device}'", _deviceName);
            // On failure IsOpen is left unchanged and the partly built stream is released;
            // PortAudio stays initialised until CloseAsync.
            PortAudioStreams.SafeStopAndDispose(_stream);
            _stream = null;
            SetHealth(EndpointHealth.Failed(ex.Message));
        }

        return Task.CompletedTask;
    }

    public override Task CloseAsync(CancellationToken ct = default)
    {
        // The tap is disposed first, so a duplex mixer stops calling ConsumeSamples before the
        // stream teardown.
        _mixerTap?.Dispose();
        _mixerTap = null;

        PortAudioStreams.SafeStopAndDispose(_stream);
        _stream = null;

        // Only terminate PortAudio if WE initialized it.
        // Under the shared gate so we never tear PortAudio down while another device is mid-open.
        if (_paInitialized)
        {
            lock (PortAudioGate.Lock)
                try { PortAudioSharp.PortAudio.Terminate(); } catch { }
            _paInitialized = false;
        }
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
        return Task.CompletedTask;
    }

    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        if (IsOpen)
        {
            // Refresh the live peak meter into the health summary so the dashboard shows both
            // a healthy status and whether the source is actually carrying signal.
            float peak = _peak;
            int loudestChannel = 0;
            float loudest = 0f;
            for (int i = 0; i < Channels; i++)
            {
                // Channels are 1-based in the report; 0 means no channel carried signal above
                // zero.
                if (_channelPeak[i] > loudest) { loudest = _channelPeak[i]; loudestChannel = i + 1; }
            }

            string device = string.IsNullOrWhiteSpace(_openedDeviceName) ? _deviceName : _openedDeviceName;
            // A "Healthy" input with 0.000 peak is topologically correct (stream open, callbacks firing)
            // but carries no signal — make that explicit in the summary.
            string note = peak < 0.0005f
                ? "peak 0 — digital silence"
                : $"peak {peak:0.###} loudest ch {loudestChannel}";
            var health = EndpointHealth.Healthy(
                $"Capturing from {device} ({Channels}ch @ {SampleRate / 1000} kHz, {note})");
            health.Metrics["peakLevel"] = MathF.Round(peak, 4);
            health.Metrics["loudestChannel"] = loudestChannel;
            health.Metrics["framesCaptured"] = Interlocked.Read(ref _framesCaptured);
            lock (_tapLock) health.Metrics["activeTaps"] = _taps.Count;
            SetHealth(health);
        }

        return Task.FromResult(Health);
    }

    /// <summary>
    /// PortAudio capture callback — invoked on a high-priority thread for each buffer of audio.
    /// </summary>
    private PortAudioSharp.StreamCallbackResult CaptureCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref PortAudioSharp.StreamCallbackTimeInfo timeInfo,
        PortAudioSharp.StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        try
        {
            // Channels is read once, so the buffer size and the copy agree even if the property
            // changes mid-callback.
            int channels = Channels;
            int totalSamples = (int)frameCount * channels;

            // A new array is allocated for every buffer because taps receive the array itself and
            // may keep it.
            var buffer = new float[totalSamples];
            Marshal.Copy(input, buffer, 0, totalSamples);

            ConsumeSamples(buffer, totalSamples);
        }
        catch { /* Don't crash the audio thread. */ }

        // The callback always returns Continue, even after an exception, so one bad buffer never
        // stops capture.
        return PortAudioSharp.StreamCallbackResult.Continue;
    }

    /// <summary>
    /// If a mixer on this same physical device exists (directly in the registry, or via a
    /// LocalAudioEndpoint for that device), subscribe to its capture instead of opening a competing
    /// PortAudio stream on the device. Returns false if no output endpoint owns the device, in which
    /// case we fall back to our own capture stream.
    /// </summary>
    private bool TryTapExistingMixer()
    {
        if (_mixers is null) return false;

        AudioMixer? owner = null;
        foreach (var m in _mixers.All)
        {
            if (m is AudioMixer am && am.MatchesCaptureDevice(_deviceName))
            {
                owner = am;
                break;
            }
        }

        // Registry lookup misses when the mixer was registered under a different key.
        if (owner is null && _endpoints is not null)
        {
            foreach (var ep in _endpoints.GetAll())
            {
                if (ep is not LocalAudioEndpoint local)
                    continue;
                if (!PortAudioDeviceMatch.MatchesAny(_deviceName, local.DeviceId, local.DeviceName))
                    continue;
                if (_mixers.GetOrCreate(local.Id, new AudioFormat(local.SampleRate, local.Channels, 32),
                        local.DeviceName, local.DeviceId) is AudioMixer lm)
                {
                    owner = lm;
                    break;
                }
            }
        }

        if (owner is null)
            return false;

        _mixerTap = owner.AddCaptureTap(OnMixerCapture);
        // The tapped mixer's capture width wins, because that is the interleave of the samples
        // that actually arrive.
        if (owner.CaptureChannels > 0)
            Channels = owner.CaptureChannels;

        IsOpen = true;
        // An empty device name falls back to the mixer's output endpoint id so the health text
        // still names a source.
        _openedDeviceName = string.IsNullOrWhiteSpace(_deviceName) ? owner.OutputEndpointId : _deviceName;
        _peak = 0f;
        Array.Clear(_channelPeak);
        Interlocked.Exchange(ref _framesCaptured, 0);
        SetHealth(EndpointHealth.Healthy(
            $"Tapping '{owner.OutputEndpointId}' duplex capture ({Channels}ch @ {SampleRate / 1000} kHz)"));

        _logger?.LogInformation(
            "Audio input '{Name}' tapping mixer '{Mixer}' instead of a second PortAudio bind",
            Name, owner.OutputEndpointId);
        Console.WriteLine(
            $"[AudioInput] '{Name}' tapping mixer '{owner.OutputEndpointId}' for '{_deviceName}' " +
            $"({Channels}ch) — not opening a second DVS/PortAudio stream");
        return true;
    }

    private void OnMixerCapture(float[] samples, int count) => ConsumeSamples(samples, count);

    /// <summary>
    /// Shared sink for both capture modes (own PortAudio stream, or a tapped duplex mixer).
    /// Computes per-channel peaks, refreshes the meter, and fans the buffer out to route-capture taps.
    /// </summary>
    private void ConsumeSamples(float[] buffer, int samples)
    {
        // At least 1 channel, so the modulo and division below never divide by zero.
        int channels = Math.Max(1, Channels);
        int count = Math.Min(samples, buffer.Length);

        // Each buffer first decays the peaks by 0.9, so a 1.0 clap falls to about 0.35 after 10
        // silent buffers.
        for (int i = 0; i < channels && i < _channelPeak.Length; i++)
            _channelPeak[i] *= 0.9f;

        float frameMax = 0f;
        for (int i = 0; i < count; i++)
        {
            float a = Math.Abs(buffer[i]);
            if (a > frameMax) frameMax = a;

            // Samples are interleaved, so sample index modulo channel count gives its channel.
            int ch = i % channels;
            if (ch < _channelPeak.Length && a > _channelPeak[ch]) _channelPeak[ch] = a;
        }
        // The overall peak keeps the larger of this buffer's maximum and the decayed earlier peak.
        _peak = Math.Max(frameMax, _peak * 0.9f);

        uint frames = (uint)(channels > 0 ? count / channels : 0);
        if (frames > 0)
            Interlocked.Add(ref _framesCaptured, frames);

        Tap[] active;
        // Taps are delivered from a snapshot, so a tap that disposes during delivery cannot break
        // the loop.
        lock (_tapLock) active = _taps.ToArray();
        foreach (var tap in active)
        {
            // A tap that throws is ignored so the other taps and the audio thread keep running.
            try { tap.Deliver(buffer, count); }
            catch { }
        }
    }

    /// <summary>
    /// Resolves a device id/name to a PortAudio input device index. Accepts a numeric index
    /// (optionally prefixed "PortAudio:") for an input-capable device, otherwise matches by device name.
    /// </summary>
    private static int FindInputDeviceIndex(string deviceIdOrName)
    {
        if (string.IsNullOrWhiteSpace(deviceIdOrName)
            || deviceIdOrName.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            return PortAudioSharp.PortAudio.DefaultInputDevice;
        }

        var trimmed = deviceIdOrName.StartsWith("PortAudio:", StringComparison.OrdinalIgnoreCase)
            ? deviceIdOrName[10..]
            : deviceIdOrName;

        // An index is accepted only if it is in range and the device has input channels; otherwise
        // the name match below runs.
        if (int.TryParse(trimmed, out var explicitIndex) &&
            explicitIndex >= 0 && explicitIndex < PortAudioSharp.PortAudio.DeviceCount)
        {
            try
            {
                var info = PortAudioSharp.PortAudio.GetDeviceInfo(explicitIndex);
                if (info.maxInputChannels > 0)
                    return explicitIndex;
            }
            catch { }
        }

        for (int i = 0; i < PortAudioSharp.PortAudio.DeviceCount; i++)
        {
            PortAudioSharp.DeviceInfo info;
            try { info = PortAudioSharp.PortAudio.GetDeviceInfo(i); }
            catch { continue; }

            if (info.maxInputChannels <= 0)
                continue;

            if (info.name.Equals(deviceIdOrName, StringComparison.OrdinalIgnoreCase)
                || info.name.Replace(' ', '_').Equals(deviceIdOrName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // Unresolved (hot-plug race, stale config) → default input. Better than failing hard.
        return PortAudioSharp.PortAudio.DefaultInputDevice;
    }

    public override async ValueTask DisposeAsync()
    {
        await CloseAsync();
        await base.DisposeAsync();
    }

    // ───── Inner: Tap (subscriber binding) ─────

    /// <summary>
    /// Subscriber tied to a specific input endpoint. Holds a back-pointer so the input
    /// can remove the tap when the subscriber disposes.
    /// </summary>
    private sealed class Tap : IDisposable
    {
        private readonly LocalAudioInputEndpoint _owner;
        private readonly Action<float[], int> _onSamples;
        /// <summary>
        /// Volatile, so a Dispose on another thread stops delivery even to a snapshot taken just
        /// before.
        /// </summary>
        private volatile bool _disposed;

        public Tap(LocalAudioInputEndpoint owner, Action<float[], int> onSamples)
        {
            _owner = owner;
            _onSamples = onSamples;
        }

        public void Deliver(float[] samples, int count)
        {
            if (_disposed) return;
            _onSamples(samples, count);
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_owner._tapLock)
                _owner._taps.Remove(this);
        }
    }
}
