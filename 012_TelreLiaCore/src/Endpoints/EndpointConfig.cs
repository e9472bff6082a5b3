using System.Collections.Generic;

namespace TelreLia.Core.Endpoints
{
    /// <summary>
    /// Persistent configuration for an endpoint.
    /// </summary>
    /// <param name="Id">Endpoint ID.</param>
    /// <param name="ProviderType">Provider type that created this endpoint.</param>
    /// <param name="Name">Display name.</param>
    /// <param name="AutoStart">Whether the endpoint should be started automatically.</param>
    /// <param name="Properties">Provider-specific configuration properties.</param>
    /// <param name="AssignedNodeId">
    /// ID of the show node this endpoint should be assigned to on startup.
    /// Null means the endpoint is unassigned (created via API) and will be
    /// automatically claimed by whichever node discovers it first.
    /// </param>
    public record EndpointConfig(
        string Id,
        string ProviderType,
        string Name,
        bool AutoStart,
        Dictionary<string, string> Properties,
        string? AssignedNodeId = null);
}
