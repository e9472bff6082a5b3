using System.Collections.Concurrent;
using System.Security.Cryptography;
using TelreLia.Core.Iam;

namespace TelreLia.Iam;

/// <summary>
/// Login sessions: a successful login hands out a random bearer token that stays valid until
/// logout or until the server stops (sessions are held in memory only).
/// </summary>
public sealed class AuthService
{
    private readonly UserStore _users;
    private readonly ConcurrentDictionary<string, string> _sessions = new();

    public AuthService(UserStore users)
    {
        _users = users;
    }

    /// <summary>
    /// Checks the credentials and returns a new token with the account, or null when they do not
    /// match.
    /// </summary>
    public async Task<(string Token, UserAccount User)?> LoginAsync(string username, string password)
    {
        var user = await _users.VerifyAsync(username, password).ConfigureAwait(false);
        if (user is null) return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _sessions[token] = user.Id;
        return (token, user);
    }

    /// <summary>
    /// The account of the session <paramref name="token"/>, as stored now; null for an unknown
    /// token or an account deleted since the login.
    /// </summary>
    public async Task<UserAccount?> ValidateAsync(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var userId)) return null;
        var user = await _users.GetAsync(userId).ConfigureAwait(false);
        if (user is null) _sessions.TryRemove(token, out _);
        return user;
    }

    /// <summary>Ends the session <paramref name="token"/>; false when it was not open.</summary>
    public bool Logout(string? token) => !string.IsNullOrEmpty(token) && _sessions.TryRemove(token, out _);
}
