// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Device clock times (seconds) for the buffer handed to a stream callback.</summary>
public struct StreamCallbackTimeInfo
{
    /// <summary>When the first input frame of the buffer was captured.</summary>
    public double inputBufferAdcTime;

    /// <summary>The device clock when the callback was invoked.</summary>
    public double currentTime;

    /// <summary>When the first output frame of the buffer will be played.</summary>
    public double outputBufferDacTime;
}
