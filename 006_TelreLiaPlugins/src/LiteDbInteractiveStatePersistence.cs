/*
 * Keeps each plugin instance's interactive state as one JSON string in a LiteDB collection, keyed
 * by instance id. QueueWrite keeps one pending entry per instance with a one-shot timer; later
 * queues only swap in a newer snapshot delegate. WritePending is the only path that writes. The
 * timer, FlushAsync and Dispose all reach it, but only the caller that still finds its own entry
 * registered claims and writes it. `_pending` guards the queue and `_dbLock` guards the lazily
 * opened database.
 */
using System.Text.Json;
using LiteDB;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Storage;

namespace TelreLia.Plugins;

/// <summary>
/// Interactive plugin state in the show folder's LiteDB file <c>InteractiveState.db</c>, one
/// document per instance holding the state as JSON. Queued writes are debounced per instance, so a
/// burst of changes costs one write of the latest snapshot.
/// </summary>
public sealed class LiteDbInteractiveStatePersistence : IInteractiveStatePersistence, IDisposable
{
    private const string CollectionName = "state";

    private readonly string _filePath;
    private readonly TimeSpan _debounce;
    private readonly ILogger? _logger;
    /// <summary>
    /// Holds an entry only while a write is queued; claiming the write removes it, so the next
    /// QueueWrite starts a fresh timer.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly object _dbLock = new();
    private LiteDatabase? _db;
    private bool _disposed;

    public LiteDbInteractiveStatePersistence(ShowDataDirectory dataDirectory, TimeSpan? debounce = null,
        ILogger<LiteDbInteractiveStatePersistence>? logger = null)
    {
        _filePath = Path.Combine(dataDirectory.Directory, "InteractiveState.db");
        _debounce = debounce ?? TimeSpan.FromMilliseconds(500);
        _logger = logger;
    }

    public void QueueWrite(string instanceId, Func<IReadOnlyDictionary<string, object?>> snapshot)
    {
        lock (_pending)
        {
            if (_pending.TryGetValue(instanceId, out var pending))
            {
                // The timer already runs: the write it triggers takes the newest snapshot.
                pending.Snapshot = snapshot;
                return;
            }
            pending = new Pending(snapshot);
            _pending[instanceId] = pending;
            // The timer fires once after the debounce and is never restarted. With a 500 ms
            // debounce, queues at 0, 200 and 400 ms give one write at about 500 ms, using the 400
            // ms snapshot.
            pending.Timer = new Timer(_ => WritePending(instanceId, pending), null, _debounce, Timeout.InfiniteTimeSpan);
        }
    }

    public void Delete(string instanceId)
    {
        lock (_pending)
        {
            if (_pending.Remove(instanceId, out var pending))
            {
                pending.Timer?.Dispose();
            }
        }
        lock (_dbLock)
        {
            // The pending entry is dropped first, so a timer firing later finds no entry and skips
            // its write.
            Collection.Delete(instanceId);
        }
    }

    public IReadOnlyDictionary<string, object?>? Load(string instanceId)
    {
        BsonDocument? doc;
        lock (_dbLock)
        {
            doc = Collection.FindById(instanceId);
        }
        if (doc is null || !doc["json"].IsString)
        {
            return null;
        }
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(doc["json"].AsString);
            // A stored JSON `null` deserializes to a null dictionary, which also yields null.
            return raw?.ToDictionary(kv => kv.Key, kv => InteractiveConfig.FromJson(kv.Value));
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning("Stored interactive state of '{Id}' is unreadable: {Error}", instanceId, ex.Message);
            return null;
        }
    }

    public Task FlushAsync(string instanceId)
    {
        Pending? pending;
        lock (_pending)
        {
            _pending.TryGetValue(instanceId, out pending);
        }
        if (pending is not null)
        {
            // Runs the write synchronously on the caller's thread; with nothing queued this is a
            // no-op.
            WritePending(instanceId, pending);
        }
        return Task.CompletedTask;
    }

    /// <summary>Writes every queued snapshot, then closes the database.</summary>
    public void Dispose()
    {
        List<KeyValuePair<string, Pending>> all;
        lock (_pending)
        {
            all = _pending.ToList();
        }
        foreach (var (id, pending) in all)
        {
            // Queued writes run before `_disposed` is set, because Collection throws once it is
            // set. Timers firing afterwards find their entries already removed.
            WritePending(id, pending);
        }
        lock (_dbLock)
        {
            _disposed = true;
            _db?.Dispose();
            _db = null;
        }
    }

    private ILiteCollection<BsonDocument> Collection
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Opened on first use, not in the constructor.
            _db ??= new LiteDatabase(new ConnectionString { Filename = _filePath, Connection = ConnectionType.Shared });
            return _db.GetCollection(CollectionName);
        }
    }

    /// <summary>Writes the pending snapshot unless a flush, delete or newer queue already took it.</summary>
    private void WritePending(string instanceId, Pending pending)
    {
        lock (_pending)
        {
            // A newer QueueWrite after a claim registers a different Pending; a stale timer or
            // flush holding the old one must leave it alone.
            if (!_pending.TryGetValue(instanceId, out var current) || !ReferenceEquals(current, pending))
            {
                return;
            }
            _pending.Remove(instanceId);
            pending.Timer?.Dispose();
        }
        try
        {
            // The snapshot runs outside both locks. A failure is only logged, and since the entry
            // is already removed, nothing retries until the next QueueWrite.
            var json = JsonSerializer.Serialize(pending.Snapshot());
            lock (_dbLock)
            {
                Collection.Upsert(new BsonDocument
                {
                    ["_id"] = instanceId,
                    ["json"] = json,
                    ["savedAt"] = DateTime.UtcNow,
                });
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Writing interactive state of '{Id}' failed", instanceId);
        }
    }

    private sealed class Pending(Func<IReadOnlyDictionary<string, object?>> snapshot)
    {
        /// <summary>
        /// Settable so QueueWrite can replace it under the `_pending` lock while the timer is
        /// running.
        /// </summary>
        public Func<IReadOnlyDictionary<string, object?>> Snapshot { get; set; } = snapshot;
        public Timer? Timer { get; set; }
    }
}
