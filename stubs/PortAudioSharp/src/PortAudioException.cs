// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Thrown when an audio call fails; <see cref="ErrorCode"/> says why.</summary>
public class PortAudioException : Exception
{
    public PortAudioException(ErrorCode errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>The failure reason.</summary>
    public ErrorCode ErrorCode { get; }
}
