using LiteDB;

namespace TelreLia.Core.Storage;

/// <summary>
/// Repository of one entity type in its own LiteDB file in the show folder
/// (<c>{TypeName}.db</c>). Documents are keyed by <see cref="IHasId.Id"/>, including where a type
/// implements it explicitly, and hold the entity as mapped by LiteDB.
/// </summary>
public sealed class LiteDbRepository<T> : IRepository<T>, IReloadableRepository, IDisposable
    where T : class, IHasId
{
    private readonly object _lock = new();
    private readonly BsonMapper _mapper = new();
    private string _directory;
    private LiteDatabase? _db;

    public LiteDbRepository(ShowDataDirectory dataDirectory)
    {
        _directory = dataDirectory.Directory;
    }

    private string FilePath => Path.Combine(_directory, typeof(T).Name + ".db");

    private ILiteCollection<BsonDocument> Collection
    {
        get
        {
            if (_db == null)
            {
                Directory.CreateDirectory(_directory);
                _db = new LiteDatabase(new ConnectionString { Filename = FilePath, Connection = ConnectionType.Shared }, _mapper);
            }
            return _db.GetCollection(typeof(T).Name);
        }
    }

    public Task<T?> GetAsync(string id)
    {
        lock (_lock)
        {
            var doc = Collection.FindById(id);
            return Task.FromResult(doc == null ? null : ToEntity(doc));
        }
    }

    public Task<IReadOnlyList<T>> GetAllAsync()
    {
        lock (_lock)
        {
            IReadOnlyList<T> all = Collection.FindAll().Select(ToEntity).ToList();
            return Task.FromResult(all);
        }
    }

    public Task SaveAsync(T entity)
    {
        lock (_lock)
        {
            var doc = new BsonDocument
            {
                ["_id"] = entity.Id,
                ["data"] = _mapper.ToDocument(entity),
            };
            Collection.Upsert(doc);
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string id)
    {
        lock (_lock) Collection.Delete(id);
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string id)
    {
        lock (_lock) return Task.FromResult(Collection.Exists(Query.EQ("_id", id)));
    }

    /// <summary>Writes LiteDB's log into the data file, so the file alone holds every change.</summary>
    public Task FlushAsync()
    {
        lock (_lock) _db?.Checkpoint();
        return Task.CompletedTask;
    }

    /// <summary>Closes the file and reopens it on next use, from <paramref name="newDirectory"/> when given.</summary>
    public Task ReloadAsync(string? newDirectory = null)
    {
        lock (_lock)
        {
            _db?.Dispose();
            _db = null;
            if (newDirectory != null) _directory = newDirectory;
        }
        return Task.CompletedTask;
    }

    private T ToEntity(BsonDocument doc) => _mapper.ToObject<T>(doc["data"].AsDocument);

    public void Dispose()
    {
        lock (_lock)
        {
            _db?.Dispose();
            _db = null;
        }
    }
}
