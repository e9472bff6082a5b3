using TelreLia.Core.Storage;

namespace TelreLia.Core.Decks;

public class DeckStore
{
    private readonly IRepository<ActionDeck> _repo;
    public DeckStore(IRepository<ActionDeck> repo) => _repo = repo;

    /// <summary>Raised (synchronously, on the saving caller's thread) with the deck id after a successful
    /// <see cref="SaveAsync"/>: the service re-reads its surfaces viewing this
    /// deck, so a deleted/renamed page or an externally edited deck (MCP/REST) refreshes every open web + hardware
    /// view right away instead of on the next unrelated push. Delete raises it too (then render → "(deck gone)").</summary>
    public event Action<string>? Changed;

    public async Task<ActionDeck> SaveAsync(ActionDeck deck)
    {
        await _repo.SaveAsync(deck);
        // Raised only after the repository save completes. If the save throws, no event fires, and
        // handlers run before this returns.
        Changed?.Invoke(deck.Id);
        return deck;
    }
    public Task<ActionDeck?> GetAsync(string id) => _repo.GetAsync(id);
    public Task<IReadOnlyList<ActionDeck>> GetAllAsync() => _repo.GetAllAsync();
    public async Task<bool> DeleteAsync(string id)
    {
        // An unknown id returns false without raising Changed.
        if (!await _repo.ExistsAsync(id)) return false;
        await _repo.DeleteAsync(id);
        Changed?.Invoke(id);
        return true;
    }
}
