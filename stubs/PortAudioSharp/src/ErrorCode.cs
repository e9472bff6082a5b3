// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Why an audio call failed.</summary>
public enum ErrorCode
{
    NoError = 0,
    NotInitialized,
    InvalidChannelCount,
    InvalidSampleRate,
    InvalidDevice,
    BadStreamPtr,
    StreamIsStopped,
    StreamIsNotStopped,
}
