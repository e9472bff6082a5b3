namespace TelreLia.Plugins;

/// <summary>
/// Durable store of interactive plugin state per instance (the <c>iaPersistState</c> opt-in).
/// Writes are queued and coalesced; the snapshot is taken when the write runs.
/// </summary>
public interface IInteractiveStatePersistence
{
    /// <summary>Queues a write of the instance's state; <paramref name="snapshot"/> is read when the write runs.</summary>
    void QueueWrite(string instanceId, Func<IReadOnlyDictionary<string, object?>> snapshot);

    /// <summary>Drops a queued write and the stored state of the instance.</summary>
    void Delete(string instanceId);

    /// <summary>The stored state of the instance, or null when none is stored.</summary>
    IReadOnlyDictionary<string, object?>? Load(string instanceId);

    /// <summary>Runs the instance's queued write now.</summary>
    Task FlushAsync(string instanceId);
}
