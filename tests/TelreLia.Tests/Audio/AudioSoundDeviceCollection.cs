namespace TelreLia.Tests.Audio;

/// <summary>
/// Runs alone: the stand-in sound device sums every open output into what its inputs hear, so
/// tests that play or measure on it must not overlap with other device users.
/// </summary>
[CollectionDefinition(nameof(AudioSoundDeviceCollection), DisableParallelization = true)]
public class AudioSoundDeviceCollection
{
}
