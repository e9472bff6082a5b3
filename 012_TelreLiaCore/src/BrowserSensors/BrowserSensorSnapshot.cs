/*
 * Immutable snapshot of one sensor endpoint with connection flags, device name, update time, axis
 * and button values, and optional acceleration and Alpha, Beta, Gamma readings defaulting to null.
 */
using Microsoft.Extensions.Logging;

namespace TelreLia.Core.BrowserSensors;

public sealed record BrowserSensorSnapshot(
    string EndpointId,
    string Type,
    bool BrowserConnected,
    bool DeviceConnected,
    string? DeviceName,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<double> Axes,
    IReadOnlyList<double> Buttons,
    double? AccelerationX = null,
    double? AccelerationY = null,
    double? AccelerationZ = null,
    double? Alpha = null,
    double? Beta = null,
    double? Gamma = null);
