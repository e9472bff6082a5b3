using System.Collections.Generic;

namespace TelreLia.Core.Endpoints;

/// <summary>
/// Unknown catches providers that report no recognised kind.
/// </summary>
public enum EndpointKind { Dmx, Audio, Timecode, Control, Network, Ai, Media, Unknown }
public enum EndpointDirection { Input, Output, Bidirectional }
public enum EndpointHealthState { Unknown, Healthy, Degraded, Failed, Offline }

/// <summary>
/// Disposing should release the underlying device as CloseAsync does.
/// </summary>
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

    /// <summary>
    /// Raised on each health transition; CheckHealthAsync probes on demand instead.
    /// </summary>
    event EventHandler<EndpointHealth> HealthChanged;
}
