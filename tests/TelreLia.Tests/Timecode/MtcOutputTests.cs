/*
 * Checks the MIDI timecode bytes that MtcOutput hands to the sink set by SetMidiOutput: a ten-byte
 * full-frame SysEx and eight quarter-frame messages that split the same timecode into nibbles,
 * with a two-bit rate code kept above the hours.
 */
namespace TelreLia.Tests.Timecode;

using TelreLia.Core.Timecode;
using TelreLia.Io.Timecode;

public class MtcOutputTests
{
    [Fact]
    public void FullFrame_ThenEightQuarterFrames_CarryTheTimecodeAndRate()
    {
        var messages = new List<byte[]>();
        var mtc = new MtcOutput();
        // Every message lands in the list in send order, so the indices below count messages sent.
        mtc.SetMidiOutput(messages.Add);
        var tc = new Timecode(23, 59, 58, 29);

        // A full frame restarts the quarter-frame cycle wherever it had got to.
        mtc.SendQuarterFrame(tc, FrameRate.Fps29_97DropFrame);
        mtc.SendQuarterFrame(tc, FrameRate.Fps29_97DropFrame);
        mtc.SendFullFrame(tc, FrameRate.Fps29_97DropFrame);
        for (int i = 0; i < 8; i++)
            mtc.SendQuarterFrame(tc, FrameRate.Fps29_97DropFrame);

        // The full frame is the third message, after the two quarter frames; its hours byte is
        // rate code 2 (29.97 drop frame) shifted left five and or'd with 23, which gives 87.
        Assert.Equal(new byte[] { 0xF0, 0x7F, 0x7F, 0x01, 0x01, (2 << 5) | 23, 59, 58, 29, 0xF7 }, messages[2]);
        var quarters = messages.Skip(3).ToList();
        Assert.All(quarters, m => Assert.Equal(0xF1, m[0]));
        Assert.Equal(Enumerable.Range(0, 8), quarters.Select(m => m[1] >> 4));
        int Piece(int i) => quarters[i][1] & 0x0F;
        Assert.Equal(29, Piece(0) | Piece(1) << 4);
        Assert.Equal(58, Piece(2) | Piece(3) << 4);
        Assert.Equal(59, Piece(4) | Piece(5) << 4);
        // Piece 7 holds the hours' high bit in bit 0 and the rate code in bits 1 and 2: for 23
        // hours at code 2, piece 6 is 7 and piece 7 is 5.
        Assert.Equal(23, Piece(6) | (Piece(7) & 1) << 4);
        Assert.Equal(2, Piece(7) >> 1);
    }

    [Theory]
    [InlineData(24, 0)]
    [InlineData(25, 1)]
    [InlineData(30, 3)]
    public void RateCode_FollowsTheFrameRate(int fps, int code)
    {
        var messages = new List<byte[]>();
        var mtc = new MtcOutput();
        mtc.SetMidiOutput(messages.Add);
        var rate = fps == 24 ? FrameRate.Fps24 : fps == 25 ? FrameRate.Fps25 : FrameRate.Fps30;

        mtc.SendFullFrame(new Timecode(1, 0, 0, 0), rate);

        // Byte 5 is the full frame's hours byte; at 25 fps and hour 1 it is 1 << 5 | 1, which is
        // 33.
        Assert.Equal(code << 5 | 1, messages[0][5]);
    }
}
