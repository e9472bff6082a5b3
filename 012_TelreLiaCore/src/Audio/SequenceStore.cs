using TelreLia.Core.Storage;

namespace TelreLia.Core.Audio;

/// <summary>
/// Stores the sequences. Raises Changed only after a successful save or delete.
/// </summary>
public class SequenceStore
{
    private readonly IRepository<Sequence> _repo;

    public SequenceStore(IRepository<Sequence> repo)
    {
        _repo = repo;
    }

    /// <summary>Raised after a sequence was saved or deleted.</summary>
    public event Action? Changed;

    /// <summary>Creates or replaces a sequence by its id.</summary>
    public async Task<Sequence> SaveAsync(Sequence sequence)
    {
        await _repo.SaveAsync(sequence);
        Changed?.Invoke();
        return sequence;
    }

    /// <summary>The sequence with <paramref name="id"/>, or null.</summary>
    public async Task<Sequence?> GetAsync(Guid id) => await _repo.GetAsync(id.ToString("N"));

    /// <summary>Every sequence.</summary>
    public async Task<IReadOnlyList<Sequence>> GetAllAsync() => await _repo.GetAllAsync();

    /// <summary>Deletes a sequence; false for an unknown id.</summary>
    public async Task<bool> DeleteAsync(Guid id)
    {
        if (!await _repo.ExistsAsync(id.ToString("N"))) return false;

        await _repo.DeleteAsync(id.ToString("N"));
        Changed?.Invoke();
        return true;
    }
}
