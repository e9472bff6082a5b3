// Stand-in helper for NLayer.NAudioSupport (the package is not served): presents an NAudio
// Mp3Frame to NLayer as an IMpegFrame.
using NAudio.Wave;
using NLayer;

namespace NLayer.NAudioSupport;

/// <summary>
/// An <see cref="IMpegFrame"/> over the raw bytes of an NAudio <see cref="Mp3Frame"/>: header fields
/// are read from the 4-byte frame header, <see cref="ReadBits"/> reads the data after header and CRC.
/// </summary>
internal sealed class Mp3FrameAdapter : IMpegFrame
{
    private Mp3Frame? _frame;
    private byte[] _data = Array.Empty<byte>();
    private int _bitOffset;

    /// <summary>Points the adapter at <paramref name="frame"/> and rewinds it.</summary>
    public void Load(Mp3Frame frame)
    {
        _frame = frame;
        _data = frame.RawData;
        Reset();
    }

    private Mp3Frame Frame => _frame ?? throw new InvalidOperationException("No frame loaded.");

    public int SampleRate => Frame.SampleRate;

    public int SampleRateIndex => (_data[2] >> 2) & 0x03;

    public int FrameLength => Frame.FrameLength;

    public int BitRate => Frame.BitRate;

    public MpegVersion Version => Frame.MpegVersion switch
    {
        NAudio.Wave.MpegVersion.Version1 => NLayer.MpegVersion.Version1,
        NAudio.Wave.MpegVersion.Version2 => NLayer.MpegVersion.Version2,
        NAudio.Wave.MpegVersion.Version25 => NLayer.MpegVersion.Version25,
        _ => NLayer.MpegVersion.Unknown,
    };

    public MpegLayer Layer => Frame.MpegLayer switch
    {
        NAudio.Wave.MpegLayer.Layer1 => NLayer.MpegLayer.LayerI,
        NAudio.Wave.MpegLayer.Layer2 => NLayer.MpegLayer.LayerII,
        NAudio.Wave.MpegLayer.Layer3 => NLayer.MpegLayer.LayerIII,
        _ => NLayer.MpegLayer.Unknown,
    };

    public MpegChannelMode ChannelMode => Frame.ChannelMode switch
    {
        NAudio.Wave.ChannelMode.Stereo => MpegChannelMode.Stereo,
        NAudio.Wave.ChannelMode.JointStereo => MpegChannelMode.JointStereo,
        NAudio.Wave.ChannelMode.DualChannel => MpegChannelMode.DualChannel,
        _ => MpegChannelMode.Mono,
    };

    public int ChannelModeExtension => Frame.ChannelExtension;

    public int SampleCount => Frame.SampleCount;

    public int BitRateIndex => (_data[2] >> 4) & 0x0F;

    public bool IsCopyrighted => Frame.Copyright;

    public bool HasCrc => Frame.CrcPresent;

    public bool IsCorrupted => _data.Length < FrameLength;

    /// <summary>Rewinds the bit reader to the first byte after the header (and CRC, when present).</summary>
    public void Reset() => _bitOffset = (4 + (HasCrc ? 2 : 0)) * 8;

    /// <summary>Reads <paramref name="bitCount"/> bits, most significant first; bits past the frame read as zero.</summary>
    public int ReadBits(int bitCount)
    {
        var value = 0;
        for (var i = 0; i < bitCount; i++)
        {
            var byteIndex = _bitOffset >> 3;
            var bit = byteIndex < _data.Length ? (_data[byteIndex] >> (7 - (_bitOffset & 7))) & 1 : 0;
            value = (value << 1) | bit;
            _bitOffset++;
        }

        return value;
    }
}
