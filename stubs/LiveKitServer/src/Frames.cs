// Stand-in for the livekit-server program (the binary can't be had): binary frames of the client wire.
using System.Buffers.Binary;
using System.Text;

namespace LiveKitServer;

/// <summary>
/// Binary frames of the wire the LiveKit SDK stand-in speaks (see stubs/LiveKit/Wire.cs):
/// kind byte, length-prefixed UTF-8 id, then the body.
/// </summary>
internal static class Frames
{
    public const byte KindAudio = 1;
    public const byte KindVideo = 2;
    public const byte KindData = 3;

    /// <summary>Reads the kind, the id and where the body starts; false when the frame is too short.</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> frame, out byte kind, out string id, out int bodyOffset)
    {
        kind = 0; id = ""; bodyOffset = 0;
        if (frame.Length < 2 || frame.Length < 2 + frame[1]) return false;
        kind = frame[0];
        id = Encoding.UTF8.GetString(frame.Slice(2, frame[1]));
        bodyOffset = 2 + frame[1];
        return true;
    }

    /// <summary>Width and height at the start of a video body; zero when the body is too short.</summary>
    public static (int Width, int Height) VideoSize(ReadOnlySpan<byte> body) =>
        body.Length < 8
            ? (0, 0)
            : (BinaryPrimitives.ReadInt32LittleEndian(body), BinaryPrimitives.ReadInt32LittleEndian(body[4..]));

    /// <summary>A data frame as the server sends it: the body unchanged, the id set to the sender's identity.</summary>
    public static byte[] Data(string senderIdentity, ReadOnlySpan<byte> body)
    {
        var id = Encoding.UTF8.GetBytes(senderIdentity);
        if (id.Length > 255) id = id[..255];
        var frame = new byte[2 + id.Length + body.Length];
        frame[0] = KindData;
        frame[1] = (byte)id.Length;
        id.CopyTo(frame, 2);
        body.CopyTo(frame.AsSpan(2 + id.Length));
        return frame;
    }
}
