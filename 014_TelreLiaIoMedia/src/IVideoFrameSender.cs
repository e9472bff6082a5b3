namespace TelreLia.Io.Media;

/// <summary>
/// Publishes captured BGRA frames over a network video protocol (NDI®, OMT).
/// </summary>
public interface IVideoFrameSender : IAsyncDisposable
{
    /// <summary>Protocol shown in health messages, e.g. "NDI".</summary>
    string ProtocolName { get; }

    /// <summary>Loads the protocol runtime and announces the source; throws when it cannot.</summary>
    Task OpenAsync(CancellationToken ct = default);

    /// <summary>Sends one frame; throws when the sender is not open.</summary>
    void SendFrame(CapturedFrame frame);
}
