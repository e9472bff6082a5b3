namespace TelreLia.Io.Dmx;

/// <summary>
/// Keeps the channel state of virtual DMX endpoints across restarts.
/// </summary>
public interface IVirtualDmxStateStore
{
    /// <summary>Returns the last saved 512 channels of an endpoint, or null when none were saved.</summary>
    byte[]? Load(string endpointId);

    /// <summary>Records the current channels of an endpoint.</summary>
    void Save(string endpointId, byte[] channels);
}
