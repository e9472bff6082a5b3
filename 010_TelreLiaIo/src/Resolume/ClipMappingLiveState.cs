/*
 * Snapshot of one clip mapping's live sync state for an endpoint, combining the sync verdict,
 * target and Resolume positions, drift and round-trip time.
 */
namespace TelreLia.Io.Resolume;

public record ClipMappingLiveState
{
    public string EndpointId { get; init; } = string.Empty;
    public string MappingId { get; init; } = string.Empty;
    public int Layer { get; init; }
    public int Clip { get; init; }
    public ClipSyncState State { get; init; }
    public ClipConnectedState Connected { get; init; }
    public double TargetPositionMs { get; init; }
    public double ResolumePositionMs { get; init; }
    public double DriftMs { get; init; }
    public double RoundTripMs { get; init; }
    public bool IsActiveWindow { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot built without setting it reports the host as reachable.
    /// </summary>
    public bool Reachable { get; init; } = true;
    /// <summary>
    /// Set to the UTC time of construction unless an initializer overrides it; a with-expression
    /// copy keeps the original value instead of refreshing it.
    /// </summary>
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}
