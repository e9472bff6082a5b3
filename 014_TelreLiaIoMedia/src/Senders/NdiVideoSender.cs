/*
 * Publishes video and audio as a named NDI source by binding the runtime's C exports when it opens
 * and calling them through delegates. OpenAsync loads the library, binds the exports, initialises
 * the runtime and creates the send instance held in _send. SendFrame and SendAudio pin each
 * managed buffer, describe it in a native frame struct and pass that struct by reference.
 * DisposeAsync destroys the instance. The _gate lock keeps sends from overlapping with open or
 * destroy.
 */
using System.Runtime.InteropServices;
using TelreLia.Io.Media.Ingest;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Publishes BGRA frames and 16-bit audio as an NDI® source through the runtime library.
/// </summary>
public sealed class NdiVideoSender : IVideoFrameSender
{
    /// <summary>Lets the runtime stamp the timecode itself (NDIlib_send_timecode_synthesize).</summary>
    private const long TimecodeSynthesize = long.MaxValue;
    private const int FrameFormatProgressive = 1;

    private readonly NdiBinaryProvider _ndi;
    private readonly string _name;
    private readonly int _width;
    private readonly int _height;
    private readonly int _frameRate;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Native send instance. Zero means not open, and both OpenAsync and the send methods test for
    /// it.
    /// </summary>
    private nint _send;
    private NdiInitialize? _initialize;
    private NdiSendCreate? _sendCreate;
    private NdiSendDestroy? _sendDestroy;
    private NdiSendVideo? _sendVideo;
    private NdiSendAudio16? _sendAudio;

    public NdiVideoSender(NdiBinaryProvider ndi, string name, int width, int height, int frameRate, ILogger logger)
    {
        _ndi = ndi;
        _name = name;
        _width = width;
        _height = height;
        // Clamped so that a zero or negative rate still gives a positive frame rate ratio.
        _frameRate = Math.Max(1, frameRate);
        _logger = logger;
    }

    public string ProtocolName => "NDI";

    /// <summary>Loads the runtime and creates the NDI source; throws when the runtime is missing.</summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_send != nint.Zero)
                return Task.CompletedTask;

            if (!_ndi.TryLoad(out var library, out _, out var error) || library == nint.Zero)
                throw new InvalidOperationException(error ?? NdiBinaryProvider.MissingMessage());

            _initialize = Bind<NdiInitialize>(library, "NDIlib_initialize");
            _sendCreate = Bind<NdiSendCreate>(library, "NDIlib_send_create");
            _sendDestroy = Bind<NdiSendDestroy>(library, "NDIlib_send_destroy");
            _sendVideo = Bind<NdiSendVideo>(library, "NDIlib_send_send_video_v2");
            // Audio is optional: this export is left out of the check below, so a runtime without
            // it still opens and SendAudio just returns.
            _sendAudio = Bind<NdiSendAudio16>(library, "NDIlib_util_send_send_audio_interleaved_16s");
            if (_initialize is null || _sendCreate is null || _sendDestroy is null || _sendVideo is null)
                throw new InvalidOperationException("NDI send APIs could not be resolved — install a current NDI Runtime");
            if (!_initialize())
                throw new InvalidOperationException("NDIlib_initialize failed");

            // The name is copied into an unmanaged ANSI buffer. The buffer lives only across the
            // create call and is freed in the finally block, even if creation throws.
            var name = Marshal.StringToHGlobalAnsi(_name);
            try
            {
                var settings = new NdiSendCreateSettings { p_ndi_name = name, p_groups = nint.Zero, clock_video = 0, clock_audio = 0 };
                _send = _sendCreate(ref settings);
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }

            if (_send == nint.Zero)
                throw new InvalidOperationException($"NDIlib_send_create failed for '{_name}'");
        }

        _logger.LogInformation("NDI source '{Name}' open {W}x{H}@{Fps}", _name, _width, _height, _frameRate);
        return Task.CompletedTask;
    }

    public void SendFrame(CapturedFrame frame)
    {
        // Pinning stops the GC from moving the array while the runtime reads from the raw address.
        // The handle is freed once the send call has returned.
        var handle = GCHandle.Alloc(frame.Bgra, GCHandleType.Pinned);
        try
        {
            // The rate is a ratio over 1000, so 30 fps becomes 30000/1000. The aspect is width
            // over height (1920x1080 gives about 1.778), or 0 for a zero height. Stride comes from
            // the frame, not from the sizes given at construction.
            var video = new NdiVideoFrameV2
            {
                xres = frame.Width,
                yres = frame.Height,
                FourCC = NdiPixelConvert.FourCcBgra,
                frame_rate_N = _frameRate * 1000,
                frame_rate_D = 1000,
                picture_aspect_ratio = frame.Height > 0 ? (float)frame.Width / frame.Height : 0f,
                frame_format_type = FrameFormatProgressive,
                timecode = TimecodeSynthesize,
                p_data = handle.AddrOfPinnedObject(),
                line_stride_in_bytes = frame.Stride,
                p_metadata = nint.Zero,
                timestamp = 0
            };
            // The open check and the call share the lock, so DisposeAsync cannot destroy the
            // instance mid-send. An unopened sender throws instead of passing a zero handle.
            lock (_gate)
            {
                if (_send == nint.Zero)
                    throw new InvalidOperationException("NDI sender is not open");
                _sendVideo!(_send, ref video);
            }
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>Sends interleaved 16-bit PCM; ignored while closed or when the runtime lacks the call.</summary>
    public void SendAudio(short[] interleaved, int channels, int sampleRate)
    {
        // Rejects a non-positive channel count, which would divide by zero below, and any buffer
        // shorter than one sample per channel.
        if (channels <= 0 || interleaved.Length < channels)
            return;
        var handle = GCHandle.Alloc(interleaved, GCHandleType.Pinned);
        try
        {
            // Samples per channel is the integer quotient: 960 shorts over 2 channels gives 480. A
            // trailing partial sample is not counted.
            var audio = new NdiAudioFrameInterleaved16s
            {
                sample_rate = sampleRate,
                no_channels = channels,
                no_samples = interleaved.Length / channels,
                timecode = TimecodeSynthesize,
                reference_level = 0,
                p_data = handle.AddrOfPinnedObject()
            };
            lock (_gate)
            {
                // Unlike SendFrame, a closed sender or a missing audio export drops the buffer
                // silently instead of throwing.
                if (_send == nint.Zero || _sendAudio is null)
                    return;
                _sendAudio(_send, ref audio);
            }
        }
        finally
        {
            handle.Free();
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_send != nint.Zero)
            {
                // Destroy failures are swallowed so disposal never throws. _send is cleared either
                // way, so later sends see a closed sender.
                try { _sendDestroy?.Invoke(_send); } catch { /* best effort */ }
                _send = nint.Zero;
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Resolves one export to a typed delegate. It gives null instead of throwing when the export
    /// is absent or has a zero address, so OpenAsync can report all missing calls with one message.
    /// </summary>
    private static T? Bind<T>(nint library, string export) where T : Delegate =>
        NativeLibrary.TryGetExport(library, export, out var ptr) && ptr != nint.Zero
            ? Marshal.GetDelegateForFunctionPointer<T>(ptr)
            : null;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiInitialize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NdiSendCreate(ref NdiSendCreateSettings settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiSendDestroy(nint send);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiSendVideo(nint send, ref NdiVideoFrameV2 frame);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiSendAudio16(nint send, ref NdiAudioFrameInterleaved16s frame);

    /// <summary>Layout of the native send settings; the two flags are one-byte bools.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiSendCreateSettings
    {
        /// <summary>
        /// Field order and types mirror the native settings struct and must not be reordered. The
        /// name pointer is valid only during OpenAsync.
        /// </summary>
        public nint p_ndi_name;
        public nint p_groups;
        public byte clock_video;
        public byte clock_audio;
    }

    /// <summary>Layout of the native video frame, as in the receiver.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiVideoFrameV2
    {
        /// <summary>
        /// The sequential layout must match the native video frame field for field. p_data must
        /// point at pinned memory for the whole send call.
        /// </summary>
        public int xres;
        public int yres;
        public uint FourCC;
        public int frame_rate_N;
        public int frame_rate_D;
        public float picture_aspect_ratio;
        public int frame_format_type;
        public long timecode;
        public nint p_data;
        public int line_stride_in_bytes;
        public nint p_metadata;
        public long timestamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NdiAudioFrameInterleaved16s
    {
        public int sample_rate;
        public int no_channels;
        public int no_samples;
        public long timecode;
        public int reference_level;
        public nint p_data;
    }
}
