/*
 * Reachability report for one endpoint; Reachable defaults to true, and UpdatedAt defaults to the
 * UTC time of construction.
 */
namespace TelreLia.Io.Resolume;

public record ResolumeConnectionStatus
{
    public string EndpointId { get; init; } = string.Empty;
    public bool Reachable { get; init; } = true;
    public string Message { get; init; } = string.Empty;
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}
