/*
 * Declares the base endpoint contract: identity, kind, direction, provider, open state, health and
 * read-only config. It also provides async open, close and health check, and a health-change
 * event. Every endpoint is async-disposable.
 */
using System.Collections.Generic;

namespace TelreLia.Core.Endpoints;

/// <summary>
/// The enums set no explicit values, so the first member of each is the default. Appending new
/// members keeps the existing integer values unchanged.
/// </summary>
public enum EndpointKind { Dmx, Audio, Timecode, Control, Network, Ai, Media, Unknown, AudioGenerationCloud, Llm, Input, AudioInput, AudioOutput, Bridge, Custom, ControlSurface, Ltc, Bidirectional, Osc, Background, Resolume, AudioNetwork, Player, Ip, CloudSfxLibrary, MediaOut }
public enum EndpointDirection { Input, Output, Bidirectional, Ingress, SourceOutput, Egress, Source, Playback, Recording, Both }
public enum EndpointHealthState { Unknown, Healthy, Degraded, Failed, Offline, Starting }

public interface IShowEndpoint : IAsyncDisposable
{
    string Id { get; }
    string Name { get; }
    EndpointKind Kind { get; }
    EndpointDirection Direction { get; }
    string ProviderType { get; }
    bool IsOpen { get; }
    EndpointHealth Health { get; }
    IReadOnlyDictionary<string, object> Config { get; }

    Task OpenAsync(CancellationToken ct = default);
    Task CloseAsync(CancellationToken ct = default);
    Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default);

    event EventHandler<EndpointHealth> HealthChanged;
}
