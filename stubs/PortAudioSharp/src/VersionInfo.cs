// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>Version of the audio library.</summary>
public struct VersionInfo
{
    public string versionText;
}
