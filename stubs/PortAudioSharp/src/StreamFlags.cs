// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Options for opening a stream.</summary>
[Flags]
public enum StreamFlags
{
    NoFlag = 0,

    /// <summary>Output samples outside -1..1 reach the device unclamped.</summary>
    ClipOff = 1,
}
