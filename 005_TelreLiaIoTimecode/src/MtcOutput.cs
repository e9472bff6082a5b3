namespace TelreLia.Io.Timecode;

using TelreLia.Core.Timecode;

/// <summary>
/// Handles MIDI Timecode (MTC) output.
/// </summary>
public class MtcOutput
{
    /// <summary>
    /// Position 0-7 within the quarter-frame cycle; eight messages carry one complete timecode.
    /// </summary>
    private int _quarterFrameIndex;
    private Action<byte[]>? _midiOutputCallback;

    /// <summary>
    /// Set the MIDI output callback.
    /// </summary>
    public void SetMidiOutput(Action<byte[]> callback)
    {
        _midiOutputCallback = callback;
    }

    /// <summary>
    /// Send an MTC quarter-frame message.
    /// </summary>
    public void SendQuarterFrame(Timecode timecode, FrameRate frameRate)
    {
        if (_midiOutputCallback == null)
            return;

        // MTC quarter-frame messages cycle through 8 positions
        byte nibble = GetQuarterFrameNibble(timecode, frameRate, _quarterFrameIndex);

        // MIDI Time Code quarter-frame: F1 + nibble
        byte[] message = new byte[]
        {
            0xF1,
            (byte)((_quarterFrameIndex << 4) | nibble)
        };

        _midiOutputCallback(message);

        // The index advances even though the caller passes a timecode each time, so nibbles in one
        // cycle can come from different frames.
        _quarterFrameIndex = (_quarterFrameIndex + 1) % 8;
    }

    /// <summary>
    /// Send a full MTC timecode message.
    /// </summary>
    public void SendFullFrame(Timecode timecode, FrameRate frameRate)
    {
        if (_midiOutputCallback == null)
            return;

        // Full frame message: F0 7F 7F 01 01 hh mm ss ff F7
        byte rateCode = (byte)(GetMtcRate(frameRate) << 5);
        byte hour = (byte)(timecode.Hours | rateCode);

        byte[] message = new byte[]
        {
            0xF0,
            0x7F,
            0x7F,
            0x01,
            0x01,
            hour,
            (byte)timecode.Minutes,
            (byte)timecode.Seconds,
            (byte)timecode.Frames,
            0xF7
        };

        _midiOutputCallback(message);

        // Reset quarter-frame counter after full frame
        _quarterFrameIndex = 0;
    }

    /// <summary>
    /// Get the nibble value for a quarter-frame message.
    /// </summary>
    private static byte GetQuarterFrameNibble(Timecode tc, FrameRate fr, int quarterFrameIndex)
    {
        // Quarter-frame data layout (8 nibbles):
        // 0: Frame LS nibble (ff & 0x0F)
        // 1: Frame MS bit (ff >> 4)
        // 2: Seconds LS nibble (ss & 0x0F)
        // 3: Seconds MS nibble (ss >> 4)
        // 4: Minutes LS nibble (mm & 0x0F)
        // 5: Minutes MS nibble (mm >> 4)
        // 6: Hours LS nibble (hh & 0x0F)
        // 7: Hours MS bit (hh >> 4) + rate code in bits 1-2

        switch (quarterFrameIndex)
        {
            case 0:
                return (byte)(tc.Frames & 0x0F);
            case 1:
                // Each piece is masked to its field width: frames 5 bits, seconds and minutes 6
                // bits, hours 5 bits.
                return (byte)((tc.Frames >> 4) & 0x01);
            case 2:
                return (byte)(tc.Seconds & 0x0F);
            case 3:
                return (byte)((tc.Seconds >> 4) & 0x03);
            case 4:
                return (byte)(tc.Minutes & 0x0F);
            case 5:
                return (byte)((tc.Minutes >> 4) & 0x03);
            case 6:
                return (byte)(tc.Hours & 0x0F);
            case 7:
                // The piece 7 nibble is 0rrh: hour bit 4 in bit 0 and the rate code in bits 1-2.
                return (byte)(((tc.Hours >> 4) & 0x01) | (GetMtcRate(fr) << 1));
            default:
                return 0;
        }
    }

    /// <summary>
    /// Get the MTC frame rate code.
    /// </summary>
    private static byte GetMtcRate(FrameRate frameRate)
    {
        // Unrecognised rates fall back to code 3, the 30 fps code.
        return frameRate.FramesPerSecond switch
        {
            24 => 0, // 24 fps
            25 => 1, // 25 fps
            30 when frameRate.IsDropFrame => 2, // 29.97 DF
            30 => 3, // 30 fps
            _ => 3
        };
    }
}
