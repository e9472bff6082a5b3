using TelreLia.Core.Iam;
using TelreLia.Core.Storage;
using TelreLia.Services.Cloud.Data;

namespace TelreLia.Iam;

/// <summary>
/// The server's local user accounts, stored in the show database with PBKDF2 password hashes.
/// </summary>
public sealed class UserStore
{
    private readonly IRepository<UserAccount> _repo;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UserStore(IRepository<UserAccount> repo)
    {
        _repo = repo;
    }

    /// <summary>All accounts.</summary>
    public Task<IReadOnlyList<UserAccount>> ListAsync() => _repo.GetAllAsync();

    /// <summary>The account with <paramref name="id"/>, or null.</summary>
    public Task<UserAccount?> GetAsync(string id) => _repo.GetAsync(id);

    /// <summary>The account whose name matches <paramref name="username"/> (any case), or null.</summary>
    public async Task<UserAccount?> FindByUsernameAsync(string username)
    {
        var all = await _repo.GetAllAsync().ConfigureAwait(false);
        return all.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates an account. Throws <see cref="ArgumentException"/> for a blank name or password, or
    /// a name already taken.
    /// </summary>
    public async Task<UserAccount> CreateAsync(string username, string password, string role)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username is required.");
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.");
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (await FindByUsernameAsync(username).ConfigureAwait(false) is not null)
                throw new ArgumentException($"User '{username}' already exists.");
            var user = new UserAccount
            {
                Username = username.Trim(),
                PasswordHash = LocalPasswordHasher.Hash(password),
                Role = role,
            };
            await _repo.SaveAsync(user).ConfigureAwait(false);
            return user;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sets a new password and/or role on the account <paramref name="id"/>; null leaves a value
    /// as it is. Returns the updated account, or null when there is no such account.
    /// </summary>
    public async Task<UserAccount?> UpdateAsync(string id, string? password, string? role)
    {
        var user = await _repo.GetAsync(id).ConfigureAwait(false);
        if (user is null) return null;
        if (!string.IsNullOrEmpty(password)) user.PasswordHash = LocalPasswordHasher.Hash(password);
        if (!string.IsNullOrWhiteSpace(role)) user.Role = role;
        await _repo.SaveAsync(user).ConfigureAwait(false);
        return user;
    }

    /// <summary>Deletes the account <paramref name="id"/>; false when there is none.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (!await _repo.ExistsAsync(id).ConfigureAwait(false)) return false;
        await _repo.DeleteAsync(id).ConfigureAwait(false);
        return true;
    }

    /// <summary>The account when <paramref name="password"/> matches its hash, else null.</summary>
    public async Task<UserAccount?> VerifyAsync(string username, string password)
    {
        var user = await FindByUsernameAsync(username).ConfigureAwait(false);
        if (user is null || string.IsNullOrEmpty(user.PasswordHash)) return null;
        return LocalPasswordHasher.Verify(password, user.PasswordHash) ? user : null;
    }
}
