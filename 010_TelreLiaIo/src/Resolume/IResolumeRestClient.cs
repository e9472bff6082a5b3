/*
 * Asynchronous Resolume REST operations, each addressed by host and REST port: reading clip state,
 * composition and thumbnails, writing clip position and play direction by parameter id, and
 * connecting, disconnecting or clearing clips. Reads return nullable results, so callers must
 * handle null.
 */
namespace TelreLia.Io.Resolume;

public interface IResolumeRestClient
{
    /// <summary>
    /// Yields a bare nullable state; the plain Evaluate overload treats null as an unreachable
    /// host, so it cannot tell an empty clip from a failed read.
    /// </summary>
    Task<ResolumeClipState?> GetClipStateAsync(
        string host,
        int restPort,
        int layer,
        int clip,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a read-result type instead of a bare nullable state; this matters for the Evaluate
    /// overloads that take an explicit reachable flag.
    /// </summary>
    Task<ResolumeClipReadResult> GetClipStateWithStatusAsync(
        string host,
        int restPort,
        int layer,
        int clip,
        CancellationToken ct = default);

    /// <summary>
    /// Addressed by parameter id, not layer and clip; the position is in milliseconds, the same
    /// unit as ClipSyncDecision.TargetPositionMs.
    /// </summary>
    Task SetPositionAsync(
        string host,
        int restPort,
        long positionParameterId,
        double positionMs,
        CancellationToken ct = default);

    /// <summary>
    /// Also addressed by parameter id rather than layer and clip.
    /// </summary>
    Task SetPlayDirectionAsync(
        string host,
        int restPort,
        long playDirectionParameterId,
        ClipPlayDirection direction,
        CancellationToken ct = default);

    Task<string?> TestConnectionAsync(string host, int restPort, CancellationToken ct = default);
    Task<ResolumeComposition?> GetCompositionAsync(string host, int restPort, CancellationToken ct = default);
    Task<ResolumeThumbnail?> GetClipThumbnailAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default);
    /// <summary>Connects (<paramref name="connect"/> true) or disconnects the clip at <paramref name="layer"/>/<paramref name="clip"/>.</summary>
    Task ConnectClipAsync(string host, int restPort, int layer, int clip, bool connect, CancellationToken ct = default);
    /// <summary>Connects every clip slot in composition <paramref name="column"/>.</summary>
    Task ConnectColumnAsync(string host, int restPort, int column, CancellationToken ct = default);
    Task DisconnectAllAsync(string host, int restPort, CancellationToken ct = default);
    /// <summary>Disconnects the clip at <paramref name="layer"/>/<paramref name="clip"/>.</summary>
    Task DisconnectClipAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default);
    /// <summary>Clears the clip at <paramref name="layer"/>/<paramref name="clip"/> (empties the slot).</summary>
    Task ClearClipAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default);
}
