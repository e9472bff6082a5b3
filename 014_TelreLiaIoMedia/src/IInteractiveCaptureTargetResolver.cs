namespace TelreLia.Io.Media;

/// <summary>
/// Resolves an interactive system id to a local browser display capture URL.
/// </summary>
public interface IInteractiveCaptureTargetResolver
{
    /// <summary>
    /// The endpoint treats a null result as an unknown system: it sets Degraded health, then throws
    /// InvalidOperationException.
    /// </summary>
    Task<InteractiveCaptureTarget?> ResolveAsync(string systemId, CancellationToken ct = default);
}

/// <summary>
/// Resolved capture target for one declared display surface.
/// </summary>
public sealed record InteractiveCaptureTarget(
    string SystemId,
    string SurfaceId,
    string AccessKey,
    bool KeyRequired,
    IReadOnlyList<string> DisplaySurfaceIds);
