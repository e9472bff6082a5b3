// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>What a stream callback asks the stream to do next.</summary>
public enum StreamCallbackResult
{
    /// <summary>Keep calling back.</summary>
    Continue,

    /// <summary>Play this buffer, then end the stream.</summary>
    Complete,

    /// <summary>End the stream at once.</summary>
    Abort,
}
