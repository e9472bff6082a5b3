/*
 * Declares async get, list, save, delete and existence checks for entities keyed by string id.
 */
namespace TelreLia.Core.Storage;

public interface IRepository<T> where T : class, IHasId
{
    Task<T?> GetAsync(string id);
    Task<IReadOnlyList<T>> GetAllAsync();
    Task SaveAsync(T entity);
    Task DeleteAsync(string id);
    Task<bool> ExistsAsync(string id);
}
