// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Status of the buffer handed to a stream callback.</summary>
[Flags]
public enum StreamCallbackFlags
{
    /// <summary>Input frames were lost before this buffer because the stream fell behind the clock.</summary>
    InputOverflow = 2,

    /// <summary>Output frames were missed before this buffer because the stream fell behind the clock.</summary>
    OutputUnderflow = 4,
}
