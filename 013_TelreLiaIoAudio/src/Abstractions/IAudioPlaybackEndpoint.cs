using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Audio.Abstractions;

/// <summary>An endpoint that plays audio through a mix bus.</summary>
public interface IAudioPlaybackEndpoint : IShowEndpoint
{
    /// <summary>The endpoint's mix bus; null until the endpoint has opened.</summary>
    IAudioMixer? Mixer { get; }
}
