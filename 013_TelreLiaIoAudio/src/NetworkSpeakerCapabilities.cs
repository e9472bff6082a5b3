/*
 * Holds init-only data shapes for network speakers: what discovery found about a speaker, a
 * snapshot of its playback state, and the options passed with a play request. Members marked
 * required must be set in the object initializer.
 */
using System;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Audio;

public sealed class NetworkSpeaker
{
    public required string Id { get; init; }
    public required string ProviderType { get; init; }
    public required string Name { get; init; }
    public required string IpAddress { get; init; }
    public string? GroupCoordinatorId { get; init; }
    /// <summary>
    /// Defaults to true, so a speaker built without group data counts as its own coordinator.
    /// </summary>
    public bool IsGroupCoordinator { get; init; } = true;
    public string? GroupName { get; init; }
    public string? ModelName { get; init; }
    /// <summary>
    /// Defaults to the moment of construction unless discovery supplies a time.
    /// </summary>
    public DateTime LastSeenUtc { get; init; } = DateTime.UtcNow;
    public DiscoveryMethod DiscoveredVia { get; init; } = DiscoveryMethod.DirectIp;
}

public sealed class NetworkSpeakerState
{
    public required string Id { get; init; }
    public NetworkSpeakerTransport Transport { get; init; } = NetworkSpeakerTransport.Stopped;
    public string? CurrentUri { get; init; }
    public string? CurrentTrackTitle { get; init; }
    /// <summary>
    /// Despite the names, position and duration are TimeSpan values, not millisecond counts.
    /// </summary>
    public TimeSpan? PositionMs { get; init; }
    public TimeSpan? DurationMs { get; init; }
    public float Volume { get; init; }
    public bool Muted { get; init; }
}

public sealed class NetworkSpeakerPlayOptions
{
    public float? Volume { get; init; }
    public string? Title { get; init; }
}
