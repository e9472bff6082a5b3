using System.Collections.Concurrent;
using TelreLia.Core.BrowserSensors;

namespace TelreLia.Api;

/// <summary>
/// Holds the latest browser sensor snapshot (gamepad, device motion) each endpoint reported; DMX
/// flows and Lua read it through <see cref="IBrowserSensorReader"/>.
/// </summary>
public sealed class BrowserSensorService : IBrowserSensorReader
{
    private readonly ConcurrentDictionary<string, BrowserSensorSnapshot> _snapshots = new(StringComparer.Ordinal);

    /// <summary>Stores <paramref name="snapshot"/> as its endpoint's latest, replacing the one before.</summary>
    public void Report(BrowserSensorSnapshot snapshot) => _snapshots[snapshot.EndpointId] = snapshot;

    /// <inheritdoc />
    public BrowserSensorSnapshot? GetSnapshot(string endpointId) =>
        _snapshots.TryGetValue(endpointId, out var snapshot) ? snapshot : null;
}
