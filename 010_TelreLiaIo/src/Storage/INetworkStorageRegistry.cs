using System.Collections.Generic;

namespace TelreLia.Io.Storage;

/// <summary>
/// Tracks registered network storage endpoints, keyed by endpointId,
/// e.g. network://fileserver.example/share/path/to/file.ext
/// </summary>
public interface INetworkStorageRegistry
{
    /// <summary>
    /// Register an endpoint. Re-registering the same endpointId
    /// updates the stored path / metadata.
    /// </summary>
    /// <param name="share">
    /// Optional SMB share-level URI, e.g. "\\nas.example\storage-pool-a".
    /// </param>
    void Register(string endpointId, string name, string localRoot,
                  SmbShareUri? share = null);

    /// <summary>Remove an endpoint.</summary>
    void Unregister(string endpointId);

    /// <summary>Resolve the local root of an endpoint, or null if not registered.</summary>
    string? TryGetLocalRoot(string endpointId);

    /// <summary>
    /// Get the full registration, including the SMB share URI if one
    /// was given. Returns null if the endpoint isn't registered.
    /// </summary>
    NetworkStorageInfo? TryGet(string endpointId);

    /// <summary>List all registered endpoints.</summary>
    IReadOnlyList<NetworkStorageInfo> List();
}
