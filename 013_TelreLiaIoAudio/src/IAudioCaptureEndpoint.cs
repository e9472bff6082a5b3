using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Audio;

/// <summary>
/// Implemented by capture endpoints so the audio meters service can tap their decoded PCM.
/// </summary>
public interface IAudioCaptureEndpoint : IShowEndpoint, IAsyncDisposable
{
    /// <summary>
    /// Rate and channel count of the PCM given to taps; the default ChannelPeak treats channels 1
    /// through Channels as valid and returns the overall peak for each.
    /// </summary>
    int SampleRate { get; }
    int Channels { get; }

    /// <summary>
    /// Register a tap — endpoint raises <paramref name="onSamples"/> on its capture thread for
    /// every (interleaved float, channelCount) the meter should look at. Disposing the returned
    /// object removes the tap.
    /// </summary>
    IDisposable AddTap(Action<float[], int> onSamples);

    /// <summary>
    /// Peak across all source channels of the most recent block, 0–1 linear amplitude.
    /// Default returns 0.
    /// </summary>
    public float PeakLevel => 0f;

    /// <summary>
    /// Peak for a single 1-based source channel within the most recent block. Default falls
    /// back to the all-channels peak for a valid channel, 0 otherwise.
    /// </summary>
    public float ChannelPeak(int channel1Based) =>
        channel1Based is >= 1 && channel1Based <= Channels ? PeakLevel : 0f;
}
