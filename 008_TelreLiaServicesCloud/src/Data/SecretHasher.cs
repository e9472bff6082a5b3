using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace TelreLia.Services.Cloud.Data;

/// <summary>
/// Hashes install keys, session tokens, and mobile reconnect secrets.
/// Hashed at rest so a DB read alone cannot impersonate a server or mobile user.
/// </summary>
public sealed class SecretHasher
{
    /// <summary>
    /// The pepper is mixed into every hash, so changing it makes every stored token and key hash
    /// stop matching.
    /// </summary>
    private readonly string _pepper;

    public SecretHasher(IOptions<CloudSecurityOptions> options)
    {
        _pepper = options.Value.HashPepper;
    }

    public string Hash(string plaintext)
    {
        // The NUL separator keeps pepper and plaintext apart, so moving characters across the
        // boundary cannot produce the same input.
        var bytes = Encoding.UTF8.GetBytes(_pepper + "\0" + plaintext);
        var digest = SHA256.HashData(bytes);
        // Gives 64 lowercase hex characters; lookups compare these strings exactly, so the case
        // must stay as is.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// 24 random bytes give 48 hex characters after the prefix.
    /// </summary>
    public string CreateServerKeyPlaintext() => "bpsk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public string CreateMcpApiKeyPlaintext() => "bcmcp_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex token.
    /// </summary>
    public string CreateSessionToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}

public class MongoOptions
{
    public const string SectionName = "Mongo";

    public string ConnectionString { get; set; } = "mongodb://localhost:27017";
    public string Database { get; set; } = "bpshowcloud";
}

public class CloudSecurityOptions
{
    public const string SectionName = "CloudSecurity";

    public string HashPepper { get; set; } = "dev-pepper-change-me";
}

public class CloudNodeOptions
{
    public const string SectionName = "CloudNode";

    /// <summary>
    /// Unique id for this replica (e.g. EVLAVEL_CLOUD_NODE_ID). When empty or "auto", a new id is generated
    /// once at startup so each container/host can differ while still reading from the same Mongo.
    /// </summary>
    public string NodeId { get; set; } = "";

    /// <summary>
    /// Blank or "auto" in any case means the id is generated at startup.
    /// </summary>
    public bool NeedsAutoNodeId => string.IsNullOrWhiteSpace(NodeId) ||
                                   string.Equals(NodeId, "auto", StringComparison.OrdinalIgnoreCase);

    public static string CreateAutoNodeId()
    {
        var host = Environment.MachineName;
        if (string.IsNullOrWhiteSpace(host))
            host = "node";
        // The machine name plus 8 hex characters from a new GUID, such as "host-1a2b3c4d", so
        // replicas on one host still differ.
        return host + "-" + Guid.NewGuid().ToString("N")[..8];
    }

    /// <summary>
    /// Call once at startup; a second call after an id is set leaves it alone.
    /// </summary>
    public void EnsureNodeId()
    {
        if (NeedsAutoNodeId)
            NodeId = CreateAutoNodeId();
    }
    public string InternalBaseUrl { get; set; } = "http://127.0.0.1:8080";
    public string PublicBaseUrl { get; set; } = "https://sscloud.example";
}

public class TurnOptions
{
    public const string SectionName = "Turn";

    public string SharedSecret { get; set; } = "dev-turn-secret";
    public string Realm { get; set; } = "sscloud.example";
    public string[] Uris { get; set; } = new[]
    {
        "turn:sscloud.example:3478?transport=udp",
        "turns:sscloud.example:443?transport=tcp"
    };
    public int CredentialTtlSeconds { get; set; } = 3600;
}

public class CloudAuthOptions
{
    public const string SectionName = "CloudAuth";

    /// <summary>
    /// Local email/password + optional Auth0 SSO (one AudioShowCloud login account).
    /// </summary>
    public LocalOAuthOptions LocalOAuth { get; set; } = new();

    /// <summary>
    /// Optional Auth0 federation. When enabled, users exchange Auth0 tokens for local OAuth tokens
    /// and manage connected servers in the same console/account.
    /// </summary>
    public Auth0Options Auth0 { get; set; } = new();

    /// <summary>
    /// MCP resource (this server's MCP endpoint URL).
    /// </summary>
    public string Resource { get; set; } = "https://sscloud.example/mcp";

    /// <summary>
    /// Allow Google/Apple OAuth in the console before backend IdP wiring lands (disabled in prod by default).
    /// </summary>
    public bool PreviewSocialProviders { get; set; }
}

public class Auth0Options
{
    public bool Enabled { get; set; }

    public string Issuer => string.IsNullOrWhiteSpace(Domain)
        ? ""
        : $"https://{Domain.Trim().TrimEnd('/')}/";

    public string Domain { get; set; } = "";
    public string Audience { get; set; } = "";
}

public class LocalOAuthOptions
{
    public bool Enabled { get; set; }
    public string Issuer { get; set; } = "http://localhost/oauth";
    public int AccessTokenTtlSeconds { get; set; } = 3600;
    /// <summary>
    /// Sign out only after the cloud console sits idle this many seconds (default 24 hours).
    /// Successful token use in this provider extends the same tab session.
    /// </summary>
    public int ConsoleSessionIdleSeconds { get; set; } = 86_400;

    /// <summary>
    /// Zero or negative values fall back to 24 hours rather than ending sessions at once.
    /// </summary>
    public TimeSpan ResolveConsoleSessionIdle() =>
        TimeSpan.FromSeconds(ConsoleSessionIdleSeconds > 0 ? ConsoleSessionIdleSeconds : 86_400);
    public int AuthorizationCodeTtlSeconds { get; set; } = 300;
    public int TokenCacheTtlSeconds { get; set; } = 45;
    public bool AllowPasswordGrant { get; set; }
    public List<LocalOAuthSeedUser> SeedUsers { get; set; } = new();
    public int MaxFailedAttempts { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 15;
    public int IpFailedAttemptLimit { get; set; } = 40;
    public int IpWindowMinutes { get; set; } = 15;
    public int ChallengeTtlSeconds { get; set; } = 300;
    public int PasswordMinLength { get; set; } = 12;
}

public class LocalOAuthSeedUser
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
