namespace TelreLia.Io.Audio;

/// <summary>One family of network speakers (e.g. Sonos): discovery and transport control.</summary>
public interface INetworkSpeakerProvider
{
    /// <summary>Provider key stored on each <see cref="NetworkSpeaker.ProviderType"/>.</summary>
    string ProviderType { get; }

    /// <summary>Finds the speakers of this family on the network.</summary>
    Task<IReadOnlyList<NetworkSpeaker>> DiscoverAsync(CancellationToken ct);

    /// <summary>Reads transport, track, volume and mute of <paramref name="speaker"/>.</summary>
    Task<NetworkSpeakerState> GetStateAsync(NetworkSpeaker speaker, CancellationToken ct);

    /// <summary>Makes <paramref name="speaker"/> fetch and play <paramref name="audioUrl"/>.</summary>
    Task PlayUrlAsync(NetworkSpeaker speaker, string audioUrl, NetworkSpeakerPlayOptions options, CancellationToken ct);

    /// <summary>Stops playback.</summary>
    Task StopAsync(NetworkSpeaker speaker, CancellationToken ct);

    /// <summary>Pauses playback.</summary>
    Task PauseAsync(NetworkSpeaker speaker, CancellationToken ct);

    /// <summary>Resumes paused playback.</summary>
    Task ResumeAsync(NetworkSpeaker speaker, CancellationToken ct);

    /// <summary>Sets the volume, 0..1.</summary>
    Task SetVolumeAsync(NetworkSpeaker speaker, float volume, CancellationToken ct);

    /// <summary>Mutes or unmutes.</summary>
    Task SetMuteAsync(NetworkSpeaker speaker, bool mute, CancellationToken ct);
}
