/*
 * Publishes BGRA video as a named Open Media Transport source by binding libomt's create, send and
 * destroy exports when it opens. OpenAsync loads the library through OmtBinaryProvider, binds the
 * three exports and creates the send instance kept in _send. SendFrame pins each frame's pixel
 * array, fills an OmtMediaFrame pointing at it and sends it. DisposeAsync destroys the instance.
 * The _gate lock serialises these calls, so a frame is never sent through a destroyed instance.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Publishes BGRA frames as an Open Media Transport source through libomt.
/// </summary>
public sealed class OmtVideoSender : IVideoFrameSender
{
    private const int FrameTypeVideo = 2;
    private const int CodecBgra = 0x41524742; // 'BGRA'
    private const int QualityDefault = 0;
    /// <summary>Lets the library stamp the frame time itself.</summary>
    private const long TimestampAuto = -1;

    private readonly OmtBinaryProvider _omt;
    private readonly string _name;
    private readonly int _width;
    private readonly int _height;
    private readonly int _frameRate;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Native send instance. Zero means closed.
    /// </summary>
    private nint _send;
    private OmtSendCreate? _sendCreate;
    private OmtSend? _sendFrame;
    private OmtSendDestroy? _sendDestroy;

    public OmtVideoSender(OmtBinaryProvider omt, string name, int width, int height, int frameRate, ILogger logger)
    {
        _omt = omt;
        _name = name;
        _width = width;
        _height = height;
        // Clamped to at least 1 so the frame rate ratio is never zero or negative.
        _frameRate = Math.Max(1, frameRate);
        _logger = logger;
    }

    public string ProtocolName => "OMT";

    /// <summary>Loads libomt and creates the source; throws when the runtime is missing.</summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_send != nint.Zero)
                return Task.CompletedTask;

            if (!_omt.TryLoad(out var library, out var error))
                throw new InvalidOperationException(error ?? OmtBinaryProvider.MissingMessage());

            _sendCreate = Bind<OmtSendCreate>(library, "omt_send_create");
            _sendFrame = Bind<OmtSend>(library, "omt_send");
            _sendDestroy = Bind<OmtSendDestroy>(library, "omt_send_destroy");
            // All three exports are required. A partly bound library fails the open with one
            // message.
            if (_sendCreate is null || _sendFrame is null || _sendDestroy is null)
                throw new InvalidOperationException("OMT send APIs could not be resolved — install a current libomt");

            var name = Marshal.StringToHGlobalAnsi(_name);
            try
            {
                // The unmanaged ANSI copy of the name is freed right after this call, and also
                // when the call throws.
                _send = _sendCreate(name, QualityDefault);
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }

            if (_send == nint.Zero)
                throw new InvalidOperationException($"omt_send_create failed for '{_name}'");
        }

        _logger.LogInformation("OMT source '{Name}' open {W}x{H}@{Fps}", _name, _width, _height, _frameRate);
        return Task.CompletedTask;
    }

    public void SendFrame(CapturedFrame frame)
    {
        // Pinning holds the array in place while libomt reads from its address. The handle is
        // freed after the send returns.
        var handle = GCHandle.Alloc(frame.Bgra, GCHandleType.Pinned);
        try
        {
            // The rate is sent as a whole-number ratio, so 25 fps becomes 25/1. DataLength is the
            // whole array length. Fields not set here (flags, color space, audio, compressed data
            // and metadata) stay zero.
            var media = new OmtMediaFrame
            {
                Type = FrameTypeVideo,
                Timestamp = TimestampAuto,
                Codec = CodecBgra,
                Width = frame.Width,
                Height = frame.Height,
                Stride = frame.Stride,
                FrameRateN = _frameRate,
                FrameRateD = 1,
                AspectRatio = frame.Height > 0 ? (float)frame.Width / frame.Height : 0f,
                Data = handle.AddrOfPinnedObject(),
                DataLength = frame.Bgra.Length
            };
            lock (_gate)
            {
                if (_send == nint.Zero)
                    throw new InvalidOperationException("OMT sender is not open");
                // Runs under the lock so DisposeAsync cannot destroy the instance during the call.
                _sendFrame!(_send, ref media);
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
                // Destroy errors are swallowed and _send is cleared regardless, so disposal does
                // not throw and later sends see a closed sender.
                try { _sendDestroy?.Invoke(_send); } catch { /* best effort */ }
                _send = nint.Zero;
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Returns null instead of throwing for an absent or zero-address export, and leaves OpenAsync
    /// to decide which exports are required.
    /// </summary>
    private static T? Bind<T>(nint library, string export) where T : Delegate =>
        NativeLibrary.TryGetExport(library, export, out var ptr) && ptr != nint.Zero
            ? Marshal.GetDelegateForFunctionPointer<T>(ptr)
            : null;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint OmtSendCreate(nint name, int quality);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int OmtSend(nint send, ref OmtMediaFrame frame);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OmtSendDestroy(nint send);

    /// <summary>Layout of libomt's media frame record.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OmtMediaFrame
    {
        /// <summary>
        /// The sequential layout mirrors libomt's frame record field for field. Reordering or
        /// resizing a field would misplace every field after it.
        /// </summary>
        public int Type;
        public long Timestamp;
        public int Codec;
        public int Width;
        public int Height;
        public int Stride;
        public int Flags;
        public int FrameRateN;
        public int FrameRateD;
        public float AspectRatio;
        public int ColorSpace;
        public int SampleRate;
        public int Channels;
        public int SamplesPerChannel;
        public nint Data;
        public int DataLength;
        public nint CompressedData;
        public int CompressedLength;
        public nint FrameMetadata;
        public int FrameMetadataLength;
    }
}
