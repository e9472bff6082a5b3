namespace TelreLia.Core.Settings;

/// <summary>
/// A connection to the cloud that must be re-established when the server's bindings change
/// (for example after the HTTPS certificate was rebound).
/// </summary>
public interface ICloudReconnectable
{
    /// <summary>Drops the current cloud connection and connects again.</summary>
    Task ReconnectAsync(CancellationToken ct);
}
