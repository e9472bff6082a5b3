namespace TelreLia.Core.BrowserSensors;

/// <summary>
/// Read-only view onto the per-endpoint browser sensor state the /intercom page's
/// DeviceMotion report drives.
/// Core declares the contract so the scripting
/// layer can expose a browser.accelerometer.read method without a hard reference to the
/// Web module that owns the state and the SignalR hub updating it; the Web module
/// registers the concrete singleton.
/// </summary>
public interface IBrowserSensorReader
{
    /// <summary>The current snapshot for a EvlaVelTouch endpoint, or null when
    /// <paramref name="endpointId"/> isn't EvlaVelTouch or has never reported (degrades
    /// to "inactive").</summary>
    BrowserSensorSnapshot? GetSnapshot(string endpointId);
}
