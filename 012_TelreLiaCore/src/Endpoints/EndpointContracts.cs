/*
 * Declares the endpoint contracts. Kind-specific interfaces extend IShowEndpoint for audio,
 * control, DMX, media and timecode. A provider creates and discovers endpoints, and a registry
 * adds, opens, closes and removes them and raises events. A config store and a message log
 * complete the set. DMX input raises data events, while DMX output sends raw byte frames.
 */
using System.Collections.Generic;

namespace TelreLia.Core.Endpoints;

public interface IAudioEndpoint : IShowEndpoint
{
    string DeviceName { get; }
    int SampleRate { get; }
    int Channels { get; }
}

public interface IControlEndpoint : IShowEndpoint
{
    int Port { get; }
}

public interface IDmxEndpoint : IShowEndpoint
{
    int Universe { get; }
}

/// <summary>
/// LastDataReceived is nullable, so the input can report having no reception time.
/// </summary>
public interface IDmxInputEndpoint : IDmxEndpoint
{
    event EventHandler<DmxDataEventArgs> DataReceived;
    DateTime? LastDataReceived { get; }
}

public interface IDmxOutputEndpoint : IDmxEndpoint
{
    Task SendAsync(byte[] data, CancellationToken ct = default);
}

public interface IMediaEndpoint : IShowEndpoint
{
    string SourceName { get; }
    int Width { get; }
    int Height { get; }
    int FrameRate { get; }
}

/// <summary>
/// IParkableEndpoint does not extend IShowEndpoint, unlike the other contracts here, so any type
/// can opt in to reporting a parked flag.
/// </summary>
public interface IParkableEndpoint
{
    bool IsParked { get; }
}

public interface ITimecodeEndpoint : IShowEndpoint
{
    event EventHandler<TimecodeEventArgs> TimecodeReceived;
    Task SendTimecodeAsync(Timecode.Timecode tc, Timecode.FrameRate frameRate, CancellationToken ct = default);
}

/// <summary>
/// Receives a TimecodeSlot together with the timecode and frame rate, whereas ITimecodeEndpoint's
/// send takes no slot.
/// </summary>
public interface ITimecodeSlotOutput : IShowEndpoint
{
    Task ReceiveTimecodeAsync(Timecode.Timecode tc, Timecode.FrameRate frameRate, Timecode.TimecodeSlot slot, CancellationToken ct = default);
}

public interface IEndpointConfigStore
{
    Task<IReadOnlyList<EndpointConfig>> LoadAllAsync();
    Task SaveAsync(EndpointConfig config);
    Task DeleteAsync(string endpointId);
}

public interface IEndpointMessageLog
{
    void Write(string endpointId, string level, string message);
}

public interface IEndpointProvider
{
    string ProviderType { get; }
    EndpointKind Kind { get; }
    string DisplayName { get; }

    /// <summary>
    /// Config arrives as an untyped string-keyed dictionary, so each provider reads the keys it
    /// needs.
    /// </summary>
    Task<IShowEndpoint> CreateAsync(string name, Dictionary<string, object> config, CancellationToken ct = default);
    Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(CancellationToken ct = default);
}

public interface IEndpointRegistry
{
    IEnumerable<IShowEndpoint> GetAll();
    IShowEndpoint? GetById(string id);
    IEnumerable<IShowEndpoint> GetByKind(EndpointKind kind);
    IEnumerable<IShowEndpoint> GetByProvider(string providerType);
    /// <summary>
    /// AddEndpoint is synchronous and takes an existing instance, while CreateAsync builds one from
    /// a provider type, name and config.
    /// </summary>
    void AddEndpoint(IShowEndpoint endpoint);

    Task<IShowEndpoint> CreateAsync(string providerType, string name, Dictionary<string, object> config, CancellationToken ct = default);
    Task OpenAsync(string id, CancellationToken ct = default);
    Task CloseAsync(string id, CancellationToken ct = default);
    Task RemoveAsync(string id, CancellationToken ct = default);

    event EventHandler<EndpointRegistryEventArgs> EndpointAdded;
    event EventHandler<EndpointRegistryEventArgs> EndpointRemoved;
    event EventHandler<EndpointHealthEventArgs> HealthChanged;
}
