/*
 * Stores entities of type T either in a MongoDB collection or in a concurrent dictionary from the
 * in-memory database, depending on which constructor a subclass calls. Every CRUD method checks
 * the dictionary field first and uses the Mongo collection only when the dictionary is null. Both
 * backends key entities by their Id and name the collection after the lower-cased type name.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using MongoDB.Driver;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>
/// Generic CRUD over either MongoDB or the in-memory stub for entity T.
///
/// Collection name is typeof(T).Name in lower case (e.g. CloudUser → "clouduser").
/// Subclasses can override methods for type-specific behaviour.
/// </summary>
public abstract class BaseDataProvider<T> where T : class, ICloudEntity
{
    /// <summary>
    /// Exactly one of these two fields is non-null, because each constructor sets only one of them.
    /// The `!` on `_mongo` in every method relies on this.
    /// </summary>
    private readonly IMongoCollection<T>? _mongo;
    private readonly ConcurrentDictionary<string, object>? _memory;

    protected BaseDataProvider(IMongoDatabase database)
    {
        _mongo = database.GetCollection<T>(typeof(T).Name.ToLowerInvariant());
    }

    protected BaseDataProvider(MemoryCloudDatabase memory)
    {
        // The dictionary holds its values as object, so every read casts them back to T.
        _memory = memory.GetCollection(typeof(T).Name.ToLowerInvariant());
    }

    protected bool IsMemory => _memory != null;

    /// <summary>Override to create indexes (MongoDB only; no-op for the memory backend).</summary>
    public virtual Task EnsureIndexesAsync(CancellationToken ct = default) => Task.CompletedTask;

    // ---- CRUD ---------------------------------------------------------

    public virtual async Task<T?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        if (_memory != null)
            return _memory.TryGetValue(id, out var v) ? (T)v : null;
        return await _mongo!.Find(x => x.Id == id).FirstOrDefaultAsync(ct);
    }

    public virtual async Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> filter, CancellationToken ct = default)
    {
        if (_memory != null)
        {
            // In memory, the expression is compiled to a delegate and run against every stored
            // value. It is not translated into a query.
            var f = filter.Compile();
            return _memory.Values.Cast<T>().Where(f).ToList();
        }
        return await _mongo!.Find(filter).ToListAsync(ct);
    }

    public virtual async Task InsertAsync(T entity, CancellationToken ct = default)
    {
        if (_memory != null)
        {
            // A second insert with an existing Id throws here instead of overwriting the stored
            // entity.
            if (!_memory.TryAdd(entity.Id, entity))
                throw new InvalidOperationException($"Duplicate id '{entity.Id}'");
            return;
        }
        await _mongo!.InsertOneAsync(entity, cancellationToken: ct);
    }

    public virtual async Task ReplaceAsync(T entity, CancellationToken ct = default)
    {
        if (_memory != null)
        {
            // In memory, replace also adds the entity when its Id is absent, which makes it behave
            // the same as UpsertAsync.
            _memory[entity.Id] = entity;
            return;
        }
        await _mongo!.ReplaceOneAsync(x => x.Id == entity.Id, entity, cancellationToken: ct);
    }

    public virtual async Task UpsertAsync(T entity, CancellationToken ct = default)
    {
        if (_memory != null)
        {
            _memory[entity.Id] = entity;
            return;
        }
        // IsUpsert inserts the entity when no document matches its Id, and replaces it otherwise.
        await _mongo!.ReplaceOneAsync(
            x => x.Id == entity.Id,
            entity,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public virtual async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        // Deleting an Id that is not stored does nothing in either backend.
        if (_memory != null) { _memory.TryRemove(id, out _); return; }
        await _mongo!.DeleteOneAsync(x => x.Id == id, ct);
    }

    public virtual async Task<long> DeleteManyAsync(Expression<Func<T, bool>> filter, CancellationToken ct = default)
    {
        if (_memory != null)
        {
            var f = filter.Compile();
            // The matching Ids are collected before any removal. The returned count is the number
            // that matched, even if another caller removes one of them first.
            var ids = _memory.Values.Cast<T>().Where(f).Select(x => x.Id).ToList();
            foreach (var id in ids) _memory.TryRemove(id, out _);
            return ids.Count;
        }
        var result = await _mongo!.DeleteManyAsync(filter, ct);
        // The count comes from the driver's result for this delete.
        return result.DeletedCount;
    }

    // ---- Helpers exposed for subclasses -----------------------------

    protected IMongoCollection<T>? MongoCollection => _mongo;
    protected ConcurrentDictionary<string, object>? MemoryCollection => _memory;
}
