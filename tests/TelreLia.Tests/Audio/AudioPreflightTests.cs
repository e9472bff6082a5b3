using TelreLia.Io.Audio;

namespace TelreLia.Tests.Audio;

public sealed class AudioPreflightTests
{
    [Fact]
    public void Preflight_step_succeeds_on_the_stand_in_device()
    {
        Assert.Equal(0, WindowsAudioPreflight.RunPreflightStep());
    }
}
