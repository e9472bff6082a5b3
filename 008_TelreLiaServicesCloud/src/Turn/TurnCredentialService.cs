/*
 * Mints time-limited TURN credentials. The username is the expiry in Unix seconds joined to the
 * hint, and the password is the base64 HMAC-SHA1 of that username keyed with the shared secret.
 * For example, now 1000 with a TTL of 3600 gives username "4600:device".
 */
using System.Security.Cryptography;
using System.Text;
using TelreLia.Services.Cloud.Data;
using Microsoft.Extensions.Options;

namespace TelreLia.Services.Cloud.Turn;

public sealed class TurnCredentialService
{
    private readonly TurnOptions _options;

    public TurnCredentialService(IOptions<TurnOptions> options)
    {
        _options = options.Value;
    }

    public TurnCredentials Mint(string usernameHint)
    {
        var expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _options.CredentialTtlSeconds;
        var username = $"{expiry}:{usernameHint}";
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_options.SharedSecret));
        var password = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(username)));
        return new TurnCredentials(username, password, _options.Uris, _options.Realm, expiry);
    }
}
