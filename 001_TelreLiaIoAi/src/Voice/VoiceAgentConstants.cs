/*
 * Derives the size of one 20 ms frame of 16 kHz audio, in samples and in bytes.
 */
namespace TelreLia.Io.Ai.Voice;

public static class VoiceAgentConstants
{
    public const int SampleRate = 16000;

    /// <summary>20 ms.</summary>
    public const int FrameMs = 20;

    /// <summary>
    /// 16000 / 1000 * 20 = 320 samples per frame.
    /// </summary>
    public const int FrameSamples = SampleRate / 1000 * FrameMs;

    /// <summary>
    /// 320 samples * 2 bytes each = 640 bytes per frame.
    /// </summary>
    public const int FrameBytes = FrameSamples * sizeof(short);
}
