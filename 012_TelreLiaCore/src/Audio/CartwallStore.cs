/*
 * Wraps the page repository so callers use Guid ids, each turned into its 32-hex-digit "N" string
 * to match the key CartwallPage exposes through IHasId, and raises Changed after every save or
 * successful delete.
 */
using TelreLia.Core.Storage;

namespace TelreLia.Core.Audio;

public class CartwallStore
{
    private readonly IRepository<CartwallPage> _repo;

    public CartwallStore(IRepository<CartwallPage> repo)
    {
        _repo = repo;
    }

    public event Action? Changed;

    public async Task<CartwallPage> SaveAsync(CartwallPage page)
    {
        await _repo.SaveAsync(page);
        Changed?.Invoke();
        return page;
    }

    public async Task<CartwallPage?> GetAsync(Guid id) => await _repo.GetAsync(id.ToString("N"));

    public async Task<IReadOnlyList<CartwallPage>> GetAllAsync() => await _repo.GetAllAsync();

    public async Task<bool> DeleteAsync(Guid id)
    {
        // An unknown id returns false without deleting or raising Changed.
        if (!await _repo.ExistsAsync(id.ToString("N"))) return false;
        
        await _repo.DeleteAsync(id.ToString("N"));
        Changed?.Invoke();
        return true;
    }
}
