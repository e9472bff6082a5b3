/*
 * Connects LTC timecode to live audio devices through PortAudio, using two endpoint classes built
 * the same way. OpenAsync initializes PortAudio under the shared PortAudioGate lock, opens a mono
 * 32-bit float stream at 48000 Hz with 512-frame buffers on the chosen or default device, and
 * registers a callback that PortAudio runs on its audio thread. The input side copies each
 * captured buffer into an LtcDecoder and re-raises its decoded frames as TimecodeReceived. The
 * output side takes timecodes from callers, encodes each one to a frame of samples with
 * LtcEncoder, and lets the callback drain that frame into the device. CloseAsync stops the stream
 * and terminates PortAudio, undoing OpenAsync.
 */
namespace TelreLia.Io.Timecode;

using TelreLia.Core;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using Stream = PortAudioSharp.Stream;

/// <summary>
/// LTC (Linear Timecode) input endpoint.
/// Receives LTC audio via PortAudioSharp and decodes it.
/// </summary>
public class LtcInputEndpoint : EndpointBase, ITimecodeEndpoint
{
    public override EndpointKind Kind => EndpointKind.Ltc;
    public override EndpointDirection Direction => EndpointDirection.Input;
    public override string ProviderType => "ltc-input";

    public event EventHandler<TimecodeEventArgs>? TimecodeReceived;

    private readonly int _deviceIndex;
    private readonly ILogger<LtcInputEndpoint>? _logger;
    private readonly LtcDecoder _decoder;
    private Stream? _stream;

    /// <summary>
    /// Used for both the decoder and the stream, so both work at the same rate.
    /// </summary>
    public const int SampleRate = 48000;
    public const int FramesPerBuffer = 512;

    /// <summary>
    /// A negative deviceIndex, which is the default, selects the system's default input device when
    /// the endpoint opens.
    /// </summary>
    public LtcInputEndpoint(
        int deviceIndex = -1,
        string? name = null,
        ILogger<LtcInputEndpoint>? logger = null)
        : base(name ?? "LTC Audio Input")
    {
        _deviceIndex = deviceIndex;
        _logger = logger;
        _decoder = new LtcDecoder(sampleRate: SampleRate);
        _decoder.FrameDecoded += OnFrameDecoded;
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            // Initialize and Terminate run under the PortAudioGate lock, which the output endpoint
            // also takes, so calls from the two endpoint kinds do not interleave.
            lock (PortAudioGate.Lock)
            {
                PortAudio.Initialize();
            }

            int device = _deviceIndex >= 0 ? _deviceIndex : PortAudio.DefaultInputDevice;
            // PortAudio reports a missing device as a negative index; in that case the endpoint
            // stays closed with Failed health and does not throw.
            if (device < 0)
            {
                SetHealth(EndpointHealth.Failed("No audio input device found"));
                return Task.CompletedTask;
            }

            DeviceInfo deviceInfo = PortAudio.GetDeviceInfo(device);
            var inputParams = new StreamParameters
            {
                device = device,
                channelCount = 1,
                sampleFormat = SampleFormat.Float32,
                suggestedLatency = deviceInfo.defaultLowInputLatency
            };

            // Passing null output parameters makes this an input-only stream; ClipOff turns off
            // PortAudio's clipping of out-of-range samples.
            _stream = new Stream(
                inputParams,
                null,
                SampleRate,
                FramesPerBuffer,
                StreamFlags.ClipOff,
                AudioCallback,
                IntPtr.Zero);

            _stream.Start();

            IsOpen = true;
            SetHealth(EndpointHealth.Healthy($"LTC input on {deviceInfo.name}"));
            _logger?.LogInformation("LTC input started on device: {Device}", deviceInfo.name);
        }
        catch (Exception ex)
        {
            // A failure anywhere in opening, including in Start, disposes any partly built stream
            // and reports the error through health instead of an exception.
            _logger?.LogError(ex, "Failed to start LTC audio input");
            PortAudioStreams.SafeStopAndDispose(_stream);
            _stream = null;
            SetHealth(EndpointHealth.Failed(ex.Message));
        }

        return Task.CompletedTask;
    }

    public override Task CloseAsync(CancellationToken ct = default)
    {
        // _stream is cleared afterwards, so a second CloseAsync or a later reopen does not reuse
        // the stopped stream.
        PortAudioStreams.SafeStopAndDispose(_stream);
        _stream = null;
        lock (PortAudioGate.Lock)
        {
            try
            {
                // Terminate runs on each close to pair with the Initialize in OpenAsync; its
                // errors are swallowed so IsOpen and health are still reset.
                PortAudio.Terminate();
            }
            catch
            {
                // Ignore errors while shutting down PortAudio
            }
        }
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
        return Task.CompletedTask;
    }

    public Task SendTimecodeAsync(Timecode tc, FrameRate frameRate, CancellationToken ct = default)
    {
        return Task.CompletedTask; // Input only
    }

    /// <summary>
    /// Runs on PortAudio's audio thread once per captured buffer; frameCount counts frames, and
    /// with one channel that equals the number of float samples.
    /// </summary>
    private StreamCallbackResult AudioCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        try
        {
            // Convert input buffer to float array
            int floatCount = (int)frameCount;
            var floatInput = new float[floatCount];
            System.Runtime.InteropServices.Marshal.Copy(input, floatInput, 0, floatCount);
            _decoder.ProcessSamples(floatInput);
        }
        catch
        {
            // Ignore errors in audio callback
        }

        // Every exception is swallowed and Continue is returned in all cases, so a bad buffer does
        // not stop the stream.
        return StreamCallbackResult.Continue;
    }

    /// <summary>
    /// Copies the decoder's timecode and frame rate into the endpoint's own event args, with this
    /// endpoint as the sender.
    /// </summary>
    private void OnFrameDecoded(object? sender, LtcDecodeEventArgs e)
    {
        TimecodeReceived?.Invoke(this, new TimecodeEventArgs { Timecode = e.Timecode, FrameRate = e.FrameRate });
    }

    public override async ValueTask DisposeAsync()
    {
        // Closing first releases the stream and PortAudio before the base class disposes.
        await CloseAsync();
        await base.DisposeAsync();
    }
}

/// <summary>
/// LTC (Linear Timecode) output endpoint.
/// Generates LTC audio via PortAudioSharp.
/// </summary>
public class LtcOutputEndpoint : EndpointBase, ITimecodeEndpoint, ITimecodeSlotOutput
{
    public override EndpointKind Kind => EndpointKind.Ltc;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => "ltc-output";

    public event EventHandler<TimecodeEventArgs>? TimecodeReceived;

    private readonly int _deviceIndex;
    private readonly ILogger<LtcOutputEndpoint>? _logger;
    private readonly LtcEncoder _encoder;
    private Stream? _stream;
    private Timecode _currentTimecode;
    private FrameRate _currentFrameRate = FrameRate.Fps25;
    /// <summary>
    /// _pendingSamples holds one encoded frame waiting to be played and _pendingOffset how much of
    /// it has been written; both change only under _lock, which is shared with the audio thread.
    /// </summary>
    private float[]? _pendingSamples;
    private int _pendingOffset;
    private readonly object _lock = new();

    public const int SampleRate = 48000;
    public const int FramesPerBuffer = 512;

    public LtcOutputEndpoint(
        int deviceIndex = -1,
        string? name = null,
        ILogger<LtcOutputEndpoint>? logger = null)
        : base(name ?? "LTC Audio Output")
    {
        _deviceIndex = deviceIndex;
        _logger = logger;
        // The encoder carries its output level from one frame to the next, so this single instance
        // encodes every frame to keep the signal continuous across frames.
        _encoder = new LtcEncoder(sampleRate: SampleRate);
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            lock (PortAudioGate.Lock)
            {
                PortAudio.Initialize();
            }

            int device = _deviceIndex >= 0 ? _deviceIndex : PortAudio.DefaultOutputDevice;
            if (device < 0)
            {
                SetHealth(EndpointHealth.Failed("No audio output device found"));
                return Task.CompletedTask;
            }

            DeviceInfo deviceInfo = PortAudio.GetDeviceInfo(device);
            var outputParams = new StreamParameters
            {
                device = device,
                channelCount = 1,
                sampleFormat = SampleFormat.Float32,
                suggestedLatency = deviceInfo.defaultLowOutputLatency
            };

            // Null input parameters make this an output-only stream.
            _stream = new Stream(
                null,
                outputParams,
                SampleRate,
                FramesPerBuffer,
                StreamFlags.ClipOff,
                AudioCallback,
                IntPtr.Zero);

            _stream.Start();

            IsOpen = true;
            SetHealth(EndpointHealth.Healthy($"LTC on {deviceInfo.name}"));
            _logger?.LogInformation("LTC output started on device: {Device}", deviceInfo.name);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start LTC audio output");
            PortAudioStreams.SafeStopAndDispose(_stream);
            _stream = null;
            SetHealth(EndpointHealth.Failed(ex.Message));
        }

        return Task.CompletedTask;
    }

    public override Task CloseAsync(CancellationToken ct = default)
    {
        PortAudioStreams.SafeStopAndDispose(_stream);
        _stream = null;
        lock (PortAudioGate.Lock)
        {
            try
            {
                PortAudio.Terminate();
            }
            catch
            {
                // Ignore errors while shutting down PortAudio
            }
        }
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
        return Task.CompletedTask;
    }

    public Task SendTimecodeAsync(Timecode tc, FrameRate frameRate, CancellationToken ct = default)
    {
        // Each call replaces any unplayed remainder of the previous frame and restarts at its
        // first sample, so calls that come faster than the frame rate cut frames short and slower
        // ones leave silence; encoding runs inside the lock, so the audio callback may wait for
        // it.
        lock (_lock)
        {
            _currentTimecode = tc;
            _currentFrameRate = frameRate;
            // Pre-encode the frame for the audio loop
            _pendingSamples = _encoder.EncodeFrame(tc, frameRate);
            _pendingOffset = 0;
        }
        return Task.CompletedTask;
    }

    public Task ReceiveTimecodeAsync(Timecode tc, FrameRate frameRate, TimecodeSlot slot, CancellationToken ct = default)
    {
        // The slot is ignored; every slot feeds the same single pending frame.
        return SendTimecodeAsync(tc, frameRate, ct); // Use default slot handling
    }

    private StreamCallbackResult AudioCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        // The buffer starts zeroed, so whatever the pending frame does not cover is written as
        // silence. Example: at an Fps of 25, EncodeFrame returns 160 half-bits × 12 samples = 1920
        // samples, which 512-sample buffers drain as 512, 512, 512 and 384, the last buffer ending
        // in 128 zeros.
        int count = (int)frameCount;
        var floatOutput = new float[count];

        lock (_lock)
        {
            if (_pendingSamples != null)
            {
                int toCopy = Math.Min(_pendingSamples.Length - _pendingOffset, count);
                Array.Copy(_pendingSamples, _pendingOffset, floatOutput, 0, toCopy);
                _pendingOffset += toCopy;

                // Once the frame has fully played it is dropped, and later buffers stay silent
                // until the next SendTimecodeAsync.
                if (_pendingOffset >= _pendingSamples.Length)
                {
                    _pendingSamples = null;
                    _pendingOffset = 0;
                }
            }
        }

        // Copy float array directly to the output buffer
        System.Runtime.InteropServices.Marshal.Copy(floatOutput, 0, output, count);

        return StreamCallbackResult.Continue;
    }

    public override async ValueTask DisposeAsync()
    {
        // Closing first releases the stream and PortAudio before the base class disposes.
        await CloseAsync();
        await base.DisposeAsync();
    }
}
