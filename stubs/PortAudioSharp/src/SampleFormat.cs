// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Sample formats a stream can carry; the stand-in device works in 32-bit float.</summary>
public enum SampleFormat
{
    Float32,
}
