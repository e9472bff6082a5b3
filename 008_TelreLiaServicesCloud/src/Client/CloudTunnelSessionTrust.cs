/*
 * Holds the cloud session id, the cloud's public key PEM and the time the session was set, all
 * behind one lock. Establish replaces all three at once and Clear resets them, so each property
 * read sees either a whole session or none.
 */
namespace TelreLia.Services.Cloud.Client;

/// <summary>
/// Connection-scoped view of the cloud session security context. It carries only the session id
/// and the cloud's public key material.
/// </summary>
public sealed class CloudTunnelSessionTrust
{
    private readonly object _gate = new();
    private string? _sessionId;
    private string? _cloudPublicKeyPem;
    private DateTimeOffset _establishedAt;

    public bool HasSession
    {
        get
        {
            // Only the key is checked, which is enough because Establish never stores a blank key
            // or session id.
            lock (_gate) return !string.IsNullOrWhiteSpace(_cloudPublicKeyPem);
        }
    }

    public string? SessionId
    {
        get
        {
            lock (_gate) return _sessionId;
        }
    }

    public string? CloudPublicKeyPem
    {
        get
        {
            lock (_gate) return _cloudPublicKeyPem;
        }
    }

    public DateTimeOffset EstablishedAt
    {
        get
        {
            lock (_gate) return _establishedAt;
        }
    }

    public void Establish(string sessionId, string cloudPublicKeyPem)
    {
        // Checked before taking the lock, so a bad argument leaves the current session unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudPublicKeyPem);
        lock (_gate)
        {
            _sessionId = sessionId;
            _cloudPublicKeyPem = cloudPublicKeyPem;
            _establishedAt = DateTimeOffset.UtcNow;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _sessionId = null;
            _cloudPublicKeyPem = null;
            _establishedAt = default;
        }
    }
}
