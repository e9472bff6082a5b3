namespace TelreLia.Io.Resolume;

/// <summary>
/// Settings of one Resolume clip-sync endpoint: the target instance, the global timing corrections and
/// the clip mappings. Mutable so API edits apply in place.
/// </summary>
public class ResolumeConfiguration
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int RestPort { get; set; } = 8080;

    /// <summary>Added to every media position unless a mapping overrides it.</summary>
    public int GlobalOffsetMs { get; set; }

    /// <summary>Largest drift treated as in sync unless a mapping overrides it.</summary>
    public int GlobalDriftToleranceMs { get; set; }

    /// <summary>Readings with a longer round trip are not trusted for corrections.</summary>
    public int MaxTrustedRttMs { get; set; }

    public List<ClipMapping> ClipMappings { get; set; } = new();

    /// <summary>When false the sync loop sends nothing.</summary>
    public bool Enabled { get; set; } = true;
}
