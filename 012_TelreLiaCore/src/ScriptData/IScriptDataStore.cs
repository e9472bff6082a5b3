using System.Collections.Generic;

namespace TelreLia.Core.ScriptData;

/// <summary>
/// Operator-data-store access for observable data adapters and automation: collections
/// (immutable field definitions identified by an immutable slug) and records keyed by
/// (CollectionSlug, RecordId), first-line persistence, per-record optimistic concurrency,
/// and change notification. Persistence strategy (immediate-durable by default because
/// sources are authoritative; deferred-but-bounded/coalesced available per-collection) and
/// observable publication live in the Web-side implementation (ScriptDataModule).
/// </summary>
public interface IScriptDataStore
{
    /// <summary>Raised after any record mutation (create/update/delete) so observable
    /// adapters can republish without polling.</summary>
    event Action Changed;

    /// <summary>
    /// Collections are looked up by id or slug; slugs are immutable once set.
    /// </summary>
    IReadOnlyList<ScriptDataCollection> ListCollections();
    ScriptDataCollection? GetCollection(string idOrSlug);
    /// <summary>
    /// Returns the existing collection when present, so repeated calls do not duplicate it.
    /// </summary>
    ScriptDataCollectionResult EnsureCollection(string name, IEnumerable<ScriptDataFieldDef>? fields = null, string? slug = null);
    ScriptDataCollectionResult UpdateCollection(string idOrSlug, string name, IReadOnlyList<ScriptDataFieldDef> fields);
    ScriptDataCollectionResult RenameCollection(string idOrSlug, string newName, string? newSlug = null);
    bool DeleteCollection(string idOrSlug);

    /// <summary>
    /// equalsFilter null returns every record; otherwise fields must match exactly.
    /// </summary>
    IReadOnlyList<ScriptDataRecord> ListRecords(string collectionIdOrSlug, IReadOnlyDictionary<string, object?>? equalsFilter = null);
    ScriptDataRecord? GetRecord(string collectionIdOrSlug, string recordId);
    ScriptDataRecordResult UpsertRecord(string collectionIdOrSlug, string recordId, IReadOnlyDictionary<string, object?> fields);
    /// <summary>
    /// Fails when the stored revision differs from expectedRevision, so concurrent writers cannot
    /// overwrite each other.
    /// </summary>
    ScriptDataRecordResult UpdateRecord(string collectionIdOrSlug, string recordId, IReadOnlyDictionary<string, object?> fields, long expectedRevision);
    ScriptDataRecordResult DeleteRecord(string collectionIdOrSlug, string recordId);
    /// <summary>Upserts every record as one transaction (all-or-nothing validation); used by
    /// the promotion workflow's convert-list-to-data.</summary>
    (int Count, string Error) BulkUpsert(string collectionIdOrSlug, IReadOnlyList<(string RecordId, IReadOnlyDictionary<string, object?> Fields)> records);

    /// <summary>Reloads in-memory state from per-file directories (after a cluster pull-sync),
    /// both optional so a caller refreshing only one set doesn't touch the other.</summary>
    Task ReloadAsync(string? collectionsDirectory, string? recordsDirectory);
    /// <summary>Forces any deferred (past-interval) write synchronously; no-op for
    /// immediate-durable stores, which are already on disk.</summary>
    Task FlushAsync();
}
