namespace TelreLia.Io.Intercom;

/// <summary>
/// Counts who needs the shared LiveKit sidecar (ingest, egress, contribute sessions, test sources) so it is not
/// stopped while any of them holds a lease. Keys are idempotent: acquiring a held key twice needs one release.
/// </summary>
public sealed class WebRtcSidecarLease
{
    private readonly HashSet<string> _holders = new(StringComparer.Ordinal);

    /// <summary>Records <paramref name="key"/> as a holder.</summary>
    public void Acquire(string key)
    {
        lock (_holders) _holders.Add(key);
    }

    /// <summary>Drops <paramref name="key"/> as a holder.</summary>
    public void Release(string key)
    {
        lock (_holders) _holders.Remove(key);
    }

    /// <summary>True while any key is held.</summary>
    public bool HasHolders
    {
        get
        {
            lock (_holders) return _holders.Count > 0;
        }
    }
}
