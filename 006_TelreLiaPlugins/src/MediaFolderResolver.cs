using Microsoft.Extensions.Logging;
using TelreLia.Core.Secrets;
using TelreLia.Io.Storage;

namespace TelreLia.Plugins;

/// <summary>
/// Resolves an interactive instance's media folder (<c>folderPath</c> in its config) to a local
/// folder: a local path as-is, or an SMB share (<c>smb://</c> or UNC) made reachable through
/// <see cref="SmbMountService"/> with <c>folderUsername</c> and the password secret stored under
/// <see cref="InteractiveConfig.FolderPasswordProperty"/>.
/// </summary>
public sealed class MediaFolderResolver
{
    private readonly SmbMountService _smb;
    private readonly ISecretStore _secrets;
    private readonly ILogger<MediaFolderResolver>? _logger;

    public MediaFolderResolver(SmbMountService smb, ISecretStore secrets, ILogger<MediaFolderResolver>? logger = null)
    {
        _smb = smb;
        _secrets = secrets;
        _logger = logger;
    }

    /// <summary>
    /// The local folder to list, or null with <paramref name="error"/> set when it can't be
    /// reached; null with a null error when no folder is configured.
    /// </summary>
    public string? Resolve(IReadOnlyDictionary<string, object> config, IReadOnlyDictionary<string, string> properties,
        out string? error)
    {
        error = null;
        var folderPath = config.TryGetValue("folderPath", out var raw) ? raw as string : null;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return null;
        }

        if (SmbShareUri.TryParse(folderPath, out var share) && share is not null)
        {
            var username = share.Username
                           ?? (config.TryGetValue("folderUsername", out var user) ? user as string : null);
            var password = share.Password;
            if (password is null && properties.TryGetValue(InteractiveConfig.FolderPasswordProperty, out var secretRef)
                && !string.IsNullOrEmpty(secretRef))
            {
                password = _secrets.Resolve(secretRef);
            }
            var withCredentials = new SmbShareUri
            {
                Host = share.Host,
                Share = share.Share,
                Path = share.Path,
                Username = string.IsNullOrEmpty(username) ? null : username,
                Password = string.IsNullOrEmpty(password) ? null : password,
            };
            try
            {
                return _smb.EnsureMountedAsync(withCredentials).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Media share {Share} unreachable", share.ToRedactedSmbUrl());
                error = $"media share '{share.ToRedactedSmbUrl()}' is unreachable: {ex.Message}";
                return null;
            }
        }

        string full;
        try
        {
            full = Path.GetFullPath(folderPath.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = $"media folder '{folderPath}' is not a valid path";
            return null;
        }
        if (!Directory.Exists(full))
        {
            error = $"media folder '{folderPath}' does not exist";
            return null;
        }
        return full;
    }
}
