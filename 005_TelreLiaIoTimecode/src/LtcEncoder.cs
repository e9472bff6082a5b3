namespace TelreLia.Io.Timecode;

using TelreLia.Core.Timecode;

/// <summary>
/// Encodes timecode to LTC (Linear Timecode) audio samples.
/// LTC is Manchester-encoded using biphase mark code (BMC).
/// </summary>
public class LtcEncoder
{
    private readonly int _sampleRate;
    private readonly float _amplitude;
    
    // Sync word for LTC (0x3FFD = 0011111111111101)
    private const ushort SyncWord = 0x3FFD;
    
    // Current polarity for Manchester encoding
    private float _currentLevel = 1.0f;

    public LtcEncoder(int sampleRate = 48000, float amplitude = 0.8f)
    {
        _sampleRate = sampleRate;
        _amplitude = amplitude;
    }

    /// <summary>
    /// Encode a timecode frame to audio samples.
    /// Returns the samples for one frame at the specified frame rate.
    /// </summary>
    public float[] EncodeFrame(Timecode timecode, FrameRate frameRate)
    {
        // Encoding runs in three stages: 80 data bits, then 160 half-bit cells, then PCM samples
        // at the configured rate.
        var bits = TimecodeToBits(timecode, frameRate);
        var manchesterEncoded = ManchesterEncode(bits);
        return BitsToAudio(manchesterEncoded, frameRate);
    }

    /// <summary>
    /// Convert timecode to 80 bits of LTC data.
    /// </summary>
    private static bool[] TimecodeToBits(Timecode tc, FrameRate frameRate)
    {
        // The 80-bit layout is fixed: data and user bits fill 0-63 and the sync word fills 64-79;
        // bits not set here stay false.
        var bits = new bool[80];
        
        // Frame units (bits 0-3)
        SetBcd(bits, 0, tc.Frames % 10, 4);
        // Frame tens (bits 8-9)
        SetBcd(bits, 8, tc.Frames / 10, 2);
        // Drop frame flag (bit 10)
        bits[10] = frameRate.IsDropFrame;
        // Color frame flag (bit 11)
        bits[11] = false;
        
        // Seconds units (bits 16-19)
        SetBcd(bits, 16, tc.Seconds % 10, 4);
        // Seconds tens (bits 24-26)
        SetBcd(bits, 24, tc.Seconds / 10, 3);
        
        // Minutes units (bits 32-35)
        SetBcd(bits, 32, tc.Minutes % 10, 4);
        // Minutes tens (bits 40-42)
        SetBcd(bits, 40, tc.Minutes / 10, 3);
        
        // Hours units (bits 48-51)
        SetBcd(bits, 48, tc.Hours % 10, 4);
        // Hours tens (bits 56-57)
        SetBcd(bits, 56, tc.Hours / 10, 2);
        
        // Sync word (bits 64-79)
        for (int i = 0; i < 16; i++)
        {
            // The sync word is written MSB first, so bit 64 takes bit 15 of SyncWord.
            bits[64 + i] = (SyncWord >> (15 - i) & 1) == 1;
        }
        
        // Polarity correction bit (27, or 59 at 25 fps)
        CalculateParityBits(bits, frameRate.FramesPerSecond == 25 ? 59 : 27);
        
        return bits;
    }

    /// <summary>
    /// Writes value LSB first into numBits slots; higher bits of value are dropped, so a tens digit
    /// wider than its field is truncated.
    /// </summary>
    private static void SetBcd(bool[] bits, int offset, int value, int numBits = 4)
    {
        for (int i = 0; i < numBits; i++)
        {
            bits[offset + i] = (value >> i & 1) == 1;
        }
    }

    /// <summary>
    /// Must run after every other bit is set, since the polarity correction bit covers all 80 bits
    /// of the frame.
    /// </summary>
    private static void CalculateParityBits(bool[] bits, int parityBit)
    {
        // The polarity correction bit makes the count of ones in the whole frame even, so every
        // frame starts on the same polarity.
        int parity = 0;
        for (int i = 0; i < bits.Length; i++)
        {
            if (i != parityBit && bits[i]) parity++;
        }
        // The parity bit is set when the count of ones is odd, which makes the count including
        // the parity bit even.
        bits[parityBit] = parity % 2 == 1;
    }

    /// <summary>
    /// Manchester encode bits (biphase mark code).
    /// Each bit becomes two half-bits: the first always toggles the level, the second only for a 1.
    /// </summary>
    private static bool[] ManchesterEncode(bool[] bits)
    {
        // Each data bit becomes two half-bit cells; a true cell marks a level toggle at that
        // cell's start.
        var encoded = new bool[bits.Length * 2];
        
        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i])
            {
                // '1' = toggle at the start of the bit and again at mid-bit
                encoded[i * 2] = true;
                encoded[i * 2 + 1] = true;
            }
            else
            {
                // '0' = toggle at the start of the bit only
                encoded[i * 2] = true;
                encoded[i * 2 + 1] = false;
            }
        }
        
        return encoded;
    }

    /// <summary>
    /// Convert Manchester-encoded bits to audio samples.
    /// </summary>
    private float[] BitsToAudio(bool[] encodedBits, FrameRate frameRate)
    {
        // Calculate samples per bit (2 half-bits per data bit)
        double samplesPerBit = (double)_sampleRate / (frameRate.Fps * 80);
        
        // Total samples for this frame
        int totalSamples = (int)(encodedBits.Length * samplesPerBit / 2);
        var samples = new float[totalSamples];
        
        int sampleIndex = 0;
        double sampleCounter = 0;
        
        foreach (bool bit in encodedBits)
        {
            // Toggle level at each half-bit position
            if (bit)
            {
                // Level is kept between calls, so consecutive frames join without a spurious edge
                // at the frame boundary.
                _currentLevel *= -1;
            }
            
            // Write samples
            sampleCounter += samplesPerBit / 2;
            // The cap on sampleIndex stops the truncated totalSamples from overflowing the array;
            // any leftover fraction is dropped.
            while (sampleCounter >= 1.0 && sampleIndex < totalSamples)
            {
                samples[sampleIndex++] = _currentLevel * _amplitude;
                sampleCounter -= 1.0;
            }
        }
        
        return samples;
    }
}
