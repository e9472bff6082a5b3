namespace TelreLia.Io.Dmx;

/// <summary>
/// Result of pairing this client with the bridge over a press of the bridge's link button.
/// </summary>
public record HuePairResult(bool Success, string? AppKey, string? ClientKey, string? Error,
    bool LinkButtonNotPressed);
