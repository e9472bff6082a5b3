using System.Collections.Concurrent;

namespace TelreLia.Io.Storage;

/// <summary>In-memory <see cref="INetworkStorageRegistry"/>, keyed by endpoint id.</summary>
public sealed class NetworkStorageRegistry : INetworkStorageRegistry
{
    private readonly ConcurrentDictionary<string, NetworkStorageInfo> _entries = new();

    public void Register(string endpointId, string name, string localRoot, SmbShareUri? share = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        _entries[endpointId] = new NetworkStorageInfo(endpointId, name, localRoot, share);
    }

    public void Unregister(string endpointId) => _entries.TryRemove(endpointId, out _);

    public string? TryGetLocalRoot(string endpointId) => TryGet(endpointId)?.LocalRoot;

    public NetworkStorageInfo? TryGet(string endpointId) =>
        _entries.TryGetValue(endpointId, out var info) ? info : null;

    public IReadOnlyList<NetworkStorageInfo> List() => _entries.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
}
