namespace TelreLia.Plugins;

/// <summary>Minimal semantic-version comparison (major.minor.patch[-prerelease]) for the SDK <c>@requires</c> gate.</summary>
public static class SemVer
{
    /// <summary>Compares two versions: negative if <paramref name="a"/> &lt; <paramref name="b"/>, zero if equal, positive if greater.</summary>
    public static int Compare(string a, string b)
    {
        // Missing core parts count as 0, so "1.2" equals "1.2.0".
        var (av, apre) = Split(a);
        var (bv, bpre) = Split(b);
        for (int i = 0; i < 3; i++)
        {
            // Only the first three numbers matter; a fourth part is ignored.
            int x = i < av.Length ? av[i] : 0, y = i < bv.Length ? bv[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        if (apre is null && bpre is null) return 0;
        if (apre is null) return 1;   // a release is greater than its prerelease
        if (bpre is null) return -1;
        // Prereleases compare as whole ordinal strings, not by dot-separated identifiers. For
        // example, "rc.10" sorts before "rc.2" because '1' < '2'.
        return string.CompareOrdinal(apre, bpre);
    }

    private static (int[] core, string? pre) Split(string version)
    {
        // Build metadata is cut off first, so a '-' inside it is never read as a prerelease
        // marker, and "1.0.0+x" equals "1.0.0".
        var build = version.IndexOf('+');
        if (build >= 0) version = version[..build];
        var pre = version.IndexOf('-');
        var core = pre >= 0 ? version[..pre] : version;
        string? preText = pre >= 0 ? version[(pre + 1)..] : null;
        // Parts that are not numbers become 0 instead of failing, so "1.x.3" compares as 1.0.3.
        return (core.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray(), preText);
    }
}
