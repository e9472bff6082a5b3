/*
 * Holds named in-memory collections of objects keyed by string, each created on first request and
 * shared by every later caller.
 */
using System.Collections.Concurrent;

namespace TelreLia.Services.Cloud.Data.Memory;

public sealed class MemoryCloudDatabase
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> _collections =
        new();

    public ConcurrentDictionary<string, object> GetCollection(string name)
        => _collections.GetOrAdd(name, _ => new ConcurrentDictionary<string, object>(StringComparer.Ordinal));
}

public static class MemoryCloudCollection
{
    /// <summary>
    /// Lowercases the bare type name, so ConnectedServer maps to connectedserver.
    /// </summary>
    public static string NameFor<T>() => typeof(T).Name.ToLowerInvariant();
}
