namespace TelreLia.Tests.Timecode;

/// <summary>
/// Runs alone: the stand-in sound device mixes every open output into what its inputs hear.
/// </summary>
[CollectionDefinition(nameof(LtcSoundDeviceCollection), DisableParallelization = true)]
public class LtcSoundDeviceCollection
{
}
