/*
 * Keeps collections and their records in memory, loaded lazily from two repositories on first
 * access to either cache. Every public read and write works under one lock. Writes validate first,
 * then save to the repository by blocking on its async call, and update the cache only after that.
 * Changed is raised once the lock is released, and only when something was actually saved or
 * deleted. ReloadAsync reloads the repositories and drops both caches, so the next access rebuilds
 * them through Load.
 */
using System.Collections;
using System.Globalization;
using TelreLia.Api.Endpoints;
using TelreLia.Core.ScriptData;
using TelreLia.Core.Storage;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Api.ScriptData;

/// <summary>
/// Script Data: named collections of records, kept in the show database and held in memory.
/// Slugs follow <see cref="ScriptDataSlug"/> and are unique; record fields are checked against the
/// collection's field definitions (required, type); each change of a record raises its revision
/// by one, and an update naming a stale revision is refused as a conflict. Every mutation raises
/// <see cref="Changed"/>. Records are stored under "collection id:record id", so two collections
/// may use the same record id.
/// </summary>
public sealed class ScriptDataStore : IScriptDataStore
{
    private readonly IRepository<ScriptDataCollection> _collectionRepo;
    private readonly IRepository<ScriptDataRecord> _recordRepo;
    /// <summary>
    /// Guards both caches and every repository write made by the mutating methods; ReloadAsync's
    /// repository reloads and FlushAsync run outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Null until first use and again after ReloadAsync; read it only through Collections while
    /// holding _lock.
    /// </summary>
    private List<ScriptDataCollection>? _collections;
    /// <summary>
    /// Outer key is the collection id, inner key the plain record id without the storage prefix.
    /// </summary>
    private Dictionary<string, Dictionary<string, ScriptDataRecord>>? _records;

    public ScriptDataStore(IRepository<ScriptDataCollection> collections, IRepository<ScriptDataRecord> records)
    {
        _collectionRepo = collections;
        _recordRepo = records;
    }

    /// <summary>
    /// Invoked after the lock is released; handlers run on the thread that made the change.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<ScriptDataCollection> ListCollections()
    {
        // Sorted case-insensitively by name into a new list, so later adds or removes do not show
        // in it, though the collection objects are shared.
        lock (_lock) return Collections.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public ScriptDataCollection? GetCollection(string idOrSlug)
    {
        lock (_lock) return Find(idOrSlug);
    }

    public ScriptDataCollectionResult EnsureCollection(string name, IEnumerable<ScriptDataFieldDef>? fields = null, string? slug = null)
    {
        ScriptDataCollectionResult result;
        lock (_lock)
        {
            // Early returns happen before any save and skip Changed.
            if (string.IsNullOrWhiteSpace(name)) return ScriptDataCollectionResult.Fail("A collection name is required.");
            // A given slug is only trimmed, not derived from the name: " my_list " becomes
            // "my_list", and IsValid then judges it.
            var wanted = string.IsNullOrWhiteSpace(slug) ? ScriptDataSlug.FromName(name) : slug.Trim();
            if (!ScriptDataSlug.IsValid(wanted))
                return ScriptDataCollectionResult.Fail($"Slug '{wanted}' must start with a letter and hold only a-z, 0-9 and _.");
            // Ensuring is idempotent by slug: an existing collection comes back as is, with its
            // name and fields untouched and no Changed raised.
            var existing = Collections.FirstOrDefault(c => c.Slug == wanted);
            if (existing is not null) return ScriptDataCollectionResult.Success(existing);

            var defs = fields?.ToList() ?? new List<ScriptDataFieldDef>();
            if (CheckFieldDefs(defs) is { } error) return ScriptDataCollectionResult.Fail(error);
            var collection = new ScriptDataCollection { Name = name.Trim(), Slug = wanted, Fields = defs };
            // Saved before the cache is touched, so a throwing repository leaves the in-memory
            // state unchanged.
            _collectionRepo.SaveAsync(collection).GetAwaiter().GetResult();
            Collections.Add(collection);
            // An empty record map is needed because the record methods index Records by collection
            // id directly.
            Records[collection.Id] = new Dictionary<string, ScriptDataRecord>(StringComparer.Ordinal);
            result = ScriptDataCollectionResult.Success(collection);
        }
        Changed?.Invoke();
        return result;
    }

    public ScriptDataCollectionResult UpdateCollection(string idOrSlug, string name, IReadOnlyList<ScriptDataFieldDef> fields)
    {
        ScriptDataCollectionResult result;
        lock (_lock)
        {
            var collection = Find(idOrSlug);
            if (collection is null) return ScriptDataCollectionResult.Fail("Collection not found.");
            if (string.IsNullOrWhiteSpace(name)) return ScriptDataCollectionResult.Fail("A collection name is required.");
            // Existing records are not rechecked against new definitions; each is checked again
            // only when next written.
            var defs = fields.ToList();
            if (CheckFieldDefs(defs) is { } error) return ScriptDataCollectionResult.Fail(error);
            collection.Name = name.Trim();
            collection.Fields = defs;
            collection.UpdatedAt = DateTimeOffset.UtcNow;
            _collectionRepo.SaveAsync(collection).GetAwaiter().GetResult();
            result = ScriptDataCollectionResult.Success(collection);
        }
        Changed?.Invoke();
        return result;
    }

    public ScriptDataCollectionResult RenameCollection(string idOrSlug, string newName, string? newSlug = null)
    {
        ScriptDataCollectionResult result;
        lock (_lock)
        {
            var collection = Find(idOrSlug);
            if (collection is null) return ScriptDataCollectionResult.Fail("Collection not found.");
            if (string.IsNullOrWhiteSpace(newName)) return ScriptDataCollectionResult.Fail("A collection name is required.");
            if (!string.IsNullOrWhiteSpace(newSlug))
            {
                var slug = newSlug.Trim();
                if (!ScriptDataSlug.IsValid(slug))
                    return ScriptDataCollectionResult.Fail($"Slug '{slug}' must start with a letter and hold only a-z, 0-9 and _.");
                // Uniqueness ignores the collection itself, so keeping its own slug is allowed.
                if (Collections.Any(c => c.Slug == slug && c.Id != collection.Id))
                    return ScriptDataCollectionResult.Fail($"Slug '{slug}' is already used.");
                collection.Slug = slug;
            }
            collection.Name = newName.Trim();
            collection.UpdatedAt = DateTimeOffset.UtcNow;
            _collectionRepo.SaveAsync(collection).GetAwaiter().GetResult();
            result = ScriptDataCollectionResult.Success(collection);
        }
        Changed?.Invoke();
        return result;
    }

    public bool DeleteCollection(string idOrSlug)
    {
        lock (_lock)
        {
            var collection = Find(idOrSlug);
            if (collection is null) return false;
            // Every record row is deleted under its prefixed storage key before the collection row
            // goes.
            if (Records.Remove(collection.Id, out var records))
            {
                foreach (var recordId in records.Keys)
                    _recordRepo.DeleteAsync(StorageKey(collection.Id, recordId)).GetAwaiter().GetResult();
            }
            _collectionRepo.DeleteAsync(collection.Id).GetAwaiter().GetResult();
            Collections.Remove(collection);
        }
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyList<ScriptDataRecord> ListRecords(string collectionIdOrSlug, IReadOnlyDictionary<string, object?>? equalsFilter = null)
    {
        lock (_lock)
        {
            var collection = Find(collectionIdOrSlug);
            if (collection is null) return [];
            IEnumerable<ScriptDataRecord> records = Records[collection.Id].Values;
            // Fields are compared by text form: a stored 3 matches a filter of 3.0 or "3", since
            // both render as "3"; a missing field never matches, while a null filter value matches
            // a stored null.
            if (equalsFilter is { Count: > 0 })
            {
                records = records.Where(r => equalsFilter.All(f =>
                    r.Fields.TryGetValue(f.Key, out var value) && Text(value) == Text(Normalize(f.Value))));
            }
            // CreatedAt survives updates, so records keep their first-write order.
            return records.OrderBy(r => r.CreatedAt).ToList();
        }
    }

    public ScriptDataRecord? GetRecord(string collectionIdOrSlug, string recordId)
    {
        lock (_lock)
        {
            var collection = Find(collectionIdOrSlug);
            return collection is not null && Records[collection.Id].TryGetValue(recordId, out var record) ? record : null;
        }
    }

    /// <summary>
    /// No revision check: the record is created, or merged into the existing one.
    /// </summary>
    public ScriptDataRecordResult UpsertRecord(string collectionIdOrSlug, string recordId, IReadOnlyDictionary<string, object?> fields)
        => Write(collectionIdOrSlug, recordId, fields, expectedRevision: null);

    /// <summary>
    /// Needs an existing record at exactly the given revision; nothing is created.
    /// </summary>
    public ScriptDataRecordResult UpdateRecord(string collectionIdOrSlug, string recordId, IReadOnlyDictionary<string, object?> fields, long expectedRevision)
        => Write(collectionIdOrSlug, recordId, fields, expectedRevision);

    public ScriptDataRecordResult DeleteRecord(string collectionIdOrSlug, string recordId)
    {
        ScriptDataRecord? record;
        lock (_lock)
        {
            var collection = Find(collectionIdOrSlug);
            if (collection is null) return ScriptDataRecordResult.Fail("Collection not found.");
            // The removed record is what the result carries back.
            if (!Records[collection.Id].Remove(recordId, out record)) return ScriptDataRecordResult.Fail("Record not found.");
            _recordRepo.DeleteAsync(StorageKey(collection.Id, recordId)).GetAwaiter().GetResult();
        }
        Changed?.Invoke();
        return ScriptDataRecordResult.Success(record);
    }

    /// <summary>
    /// All or nothing for validation: every entry is merged and checked before any save, and the
    /// first bad entry returns a count of 0 with nothing written. On success the count is the input
    /// count and the error is empty.
    /// </summary>
    public (int Count, string Error) BulkUpsert(string collectionIdOrSlug, IReadOnlyList<(string RecordId, IReadOnlyDictionary<string, object?> Fields)> records)
    {
        lock (_lock)
        {
            var collection = Find(collectionIdOrSlug);
            if (collection is null) return (0, "Collection not found.");
            var existing = Records[collection.Id];
            var next = new List<ScriptDataRecord>();
            foreach (var (recordId, fields) in records)
            {
                if (string.IsNullOrWhiteSpace(recordId)) return (0, "Every record needs an id.");
                existing.TryGetValue(recordId, out var current);
                var merged = Merge(current, fields);
                if (Check(collection, merged) is { } error) return (0, $"Record '{recordId}': {error}");
                // Each entry is computed against the stored record, not earlier entries of the
                // same batch: two entries for a record at revision 2 both become revision 3, and
                // the later one is kept.
                next.Add(Next(collection, recordId, current, merged));
            }

            foreach (var record in next)
            {
                _recordRepo.SaveAsync(ToStored(collection.Id, record)).GetAwaiter().GetResult();
                existing[record.Id] = record;
            }
        }
        Changed?.Invoke();
        return (records.Count, "");
    }

    /// <summary>
    /// Only repositories that support reloading are reloaded, and only for a non-null directory.
    /// </summary>
    public async Task ReloadAsync(string? collectionsDirectory, string? recordsDirectory)
    {
        if (collectionsDirectory is not null && _collectionRepo is IReloadableRepository collections)
            await collections.ReloadAsync(collectionsDirectory);
        if (recordsDirectory is not null && _recordRepo is IReloadableRepository records)
            await records.ReloadAsync(recordsDirectory);
        // The caches are dropped after the reloads, so reads until then still see the old data.
        lock (_lock)
        {
            _collections = null;
            _records = null;
        }
        Changed?.Invoke();
    }

    public async Task FlushAsync()
    {
        if (_collectionRepo is IReloadableRepository collections) await collections.FlushAsync();
        if (_recordRepo is IReloadableRepository records) await records.FlushAsync();
    }

    private ScriptDataRecordResult Write(string collectionIdOrSlug, string recordId, IReadOnlyDictionary<string, object?> fields, long? expectedRevision)
    {
        ScriptDataRecord record;
        lock (_lock)
        {
            var collection = Find(collectionIdOrSlug);
            if (collection is null) return ScriptDataRecordResult.Fail("Collection not found.");
            if (string.IsNullOrWhiteSpace(recordId)) return ScriptDataRecordResult.Fail("A record id is required.");
            Records[collection.Id].TryGetValue(recordId, out var current);
            // With a revision given, an absent record is "not found"; only a revision mismatch is
            // flagged as a conflict, for example a record at revision 4 updated with an expected
            // revision of 3.
            if (expectedRevision is { } expected)
            {
                if (current is null) return ScriptDataRecordResult.Fail("Record not found.");
                if (current.Revision != expected)
                {
                    return ScriptDataRecordResult.Fail(
                        $"Record '{recordId}' is at revision {current.Revision}, not {expected}.", conflict: true);
                }
            }

            // Fields the caller leaves out keep their values; a field sent as null stays as null,
            // which Check treats as missing.
            var merged = Merge(current, fields);
            if (Check(collection, merged) is { } error) return ScriptDataRecordResult.Fail(error);
            record = Next(collection, recordId, current, merged);
            _recordRepo.SaveAsync(ToStored(collection.Id, record)).GetAwaiter().GetResult();
            Records[collection.Id][recordId] = record;
        }
        Changed?.Invoke();
        return ScriptDataRecordResult.Success(record);
    }

    private static Dictionary<string, object?> Merge(ScriptDataRecord? current, IReadOnlyDictionary<string, object?> fields)
    {
        // Keys are case-insensitive, so "Title" and "title" are one field and the later value
        // wins.
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (current is not null)
        {
            foreach (var (key, value) in current.Fields) merged[key] = value;
        }
        foreach (var (key, value) in fields) merged[key] = Normalize(value);
        return merged;
    }

    private static ScriptDataRecord Next(ScriptDataCollection collection, string recordId, ScriptDataRecord? current, Dictionary<string, object?> fields)
    {
        // New records start at revision 1, and each write adds one; CreatedAt is carried over from
        // the current record.
        var now = DateTimeOffset.UtcNow;
        return new ScriptDataRecord
        {
            Id = recordId,
            CollectionId = collection.Id,
            Fields = fields,
            Revision = current is null ? 1 : current.Revision + 1,
            CreatedAt = current?.CreatedAt ?? now,
            UpdatedAt = now,
        };
    }

    /// <summary>Null when the fields satisfy the collection's definitions, else why not.</summary>
    private static string? Check(ScriptDataCollection collection, IReadOnlyDictionary<string, object?> fields)
    {
        // Only defined fields are checked; extra fields without a definition pass through.
        foreach (var def in collection.Fields)
        {
            fields.TryGetValue(def.Key, out var value);
            // Missing and null are the same here: an error only when the field is required.
            if (value is null)
            {
                if (def.Required) return $"Field '{def.Key}' is required.";
                continue;
            }

            // Numbers must already be numeric values, so the string "5" fails Number. DateTime
            // also accepts a string that parses under the invariant culture. An empty list passes
            // StringList. An unknown type passes.
            var ok = def.Type switch
            {
                ScriptDataFieldType.String => value is string,
                ScriptDataFieldType.Number => value is double or float or int or long or decimal or short or byte,
                ScriptDataFieldType.Boolean => value is bool,
                ScriptDataFieldType.DateTime => value is DateTime or DateTimeOffset
                    || value is string text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                ScriptDataFieldType.StringList => value is IList list && list.Cast<object?>().All(item => item is string),
                _ => true,
            };
            if (!ok) return $"Field '{def.Key}' must be {def.Type}.";
        }
        return null;
    }

    private static string? CheckFieldDefs(List<ScriptDataFieldDef> defs)
    {
        // Duplicates are found case-insensitively, like Merge's keys: "Title" and "title" give
        // "Field 'Title' is defined twice.", named by the first.
        if (defs.Any(d => string.IsNullOrWhiteSpace(d.Key))) return "Every field needs a key.";
        var duplicate = defs.GroupBy(d => d.Key, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        return duplicate is null ? null : $"Field '{duplicate.Key}' is defined twice.";
    }

    /// <summary>JSON and Lua values in plain form: JSON elements unpacked, Lua 1..n tables as lists.</summary>
    private static object? Normalize(object? value) => LuaMarshal.ToJsonFriendly(PlainJson.From(value));

    /// <summary>
    /// Booleans become "true" or "false", and formattable values use the invariant culture, so the
    /// filter's text matching does not depend on the machine's locale.
    /// </summary>
    private static string? Text(object? value) => value switch
    {
        null => null,
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// An id match wins over a slug match, even when another collection's slug equals the given
    /// text.
    /// </summary>
    private ScriptDataCollection? Find(string idOrSlug)
        => Collections.FirstOrDefault(c => c.Id == idOrSlug) ?? Collections.FirstOrDefault(c => c.Slug == idOrSlug);

    /// <summary>
    /// Collection "c1" and record "r1" are stored as "c1:r1", so record ids only need to be unique
    /// within one collection.
    /// </summary>
    private static string StorageKey(string collectionId, string recordId) => collectionId + ":" + recordId;

    /// <summary>
    /// Only the stored copy carries the prefixed id; the cached record keeps the plain one.
    /// </summary>
    private static ScriptDataRecord ToStored(string collectionId, ScriptDataRecord record) => new()
    {
        Id = StorageKey(collectionId, record.Id),
        CollectionId = collectionId,
        Fields = record.Fields,
        Revision = record.Revision,
        CreatedAt = record.CreatedAt,
        UpdatedAt = record.UpdatedAt,
    };

    /// <summary>
    /// Callers must hold _lock; either property's first use loads both caches.
    /// </summary>
    private List<ScriptDataCollection> Collections
    {
        get
        {
            if (_collections is null) Load();
            return _collections!;
        }
    }

    private Dictionary<string, Dictionary<string, ScriptDataRecord>> Records
    {
        get
        {
            if (_records is null) Load();
            return _records!;
        }
    }

    /// <summary>
    /// Both caches are assigned only at the end, so a throwing repository leaves them null and the
    /// next access tries again.
    /// </summary>
    private void Load()
    {
        var collections = _collectionRepo.GetAllAsync().GetAwaiter().GetResult().ToList();
        var records = collections.ToDictionary(c => c.Id, _ => new Dictionary<string, ScriptDataRecord>(StringComparer.Ordinal));
        foreach (var stored in _recordRepo.GetAllAsync().GetAwaiter().GetResult())
        {
            // Records of a collection that no longer exists are skipped rather than loaded.
            if (!records.TryGetValue(stored.CollectionId, out var byId)) continue;
            var prefix = stored.CollectionId + ":";
            // The collection prefix is stripped; a stored id without it is used as is.
            var recordId = stored.Id.StartsWith(prefix, StringComparison.Ordinal) ? stored.Id[prefix.Length..] : stored.Id;
            byId[recordId] = new ScriptDataRecord
            {
                Id = recordId,
                CollectionId = stored.CollectionId,
                Fields = new Dictionary<string, object?>(stored.Fields, StringComparer.OrdinalIgnoreCase),
                Revision = stored.Revision,
                CreatedAt = stored.CreatedAt,
                UpdatedAt = stored.UpdatedAt,
            };
        }
        _collections = collections;
        _records = records;
    }
}
