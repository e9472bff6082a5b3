namespace TelreLia.Io.Storage;

/// <summary>
/// An SMB share location: host, share name and a path inside the share (forward slashes, no leading or
/// trailing separator; empty for the share root), with optional credentials.
/// </summary>
public sealed class SmbShareUri
{
    public string Host { get; init; } = string.Empty;
    public string Share { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string? Username { get; init; }
    public string? Password { get; init; }

    /// <summary>
    /// Parses a UNC path (<c>\\host\share\path</c>) or an SMB URL (<c>smb://user:pass@host/share/path</c>,
    /// credentials optional and percent-encoded). Host and share are required.
    /// </summary>
    public static bool TryParse(string? text, out SmbShareUri? share)
    {
        share = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var value = text.Trim();
        string? user = null;
        string? password = null;
        string[] parts;
        if (value.StartsWith(@"\\", StringComparison.Ordinal))
        {
            parts = value[2..].Split('\\', '/');
        }
        else if (value.StartsWith("smb://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = value["smb://".Length..];
            var slash = rest.IndexOf('/');
            var authority = slash < 0 ? rest : rest[..slash];
            var at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                var userInfo = authority[..at];
                var colon = userInfo.IndexOf(':');
                user = Uri.UnescapeDataString(colon < 0 ? userInfo : userInfo[..colon]);
                password = colon < 0 ? null : Uri.UnescapeDataString(userInfo[(colon + 1)..]);
                authority = authority[(at + 1)..];
            }

            parts = (slash < 0 ? authority : authority + rest[slash..]).Split('/')
                .Select(Uri.UnescapeDataString)
                .ToArray();
        }
        else
        {
            return false;
        }

        var segments = parts.Where(p => p.Length > 0).ToArray();
        if (segments.Length < 2)
            return false;

        share = new SmbShareUri
        {
            Host = segments[0],
            Share = segments[1],
            Path = string.Join('/', segments.Skip(2)),
            Username = string.IsNullOrEmpty(user) ? null : user,
            Password = string.IsNullOrEmpty(password) ? null : password,
        };
        return true;
    }

    /// <summary>The location as an <c>smb://host/share/path</c> URL with no credentials.</summary>
    public string ToRedactedSmbUrl()
    {
        var segments = new[] { Host, Share }
            .Concat(Path.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries))
            .Select(Uri.EscapeDataString);
        return "smb://" + string.Join('/', segments);
    }
}
