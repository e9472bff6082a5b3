using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Storage;

namespace TelreLia.Io.Storage;

/// <summary>
/// Makes SMB shares reachable as local folders. On Windows the UNC path is used as it is; elsewhere the
/// share is mirrored with <see cref="SmbUserspaceMirror"/> into a cache folder under the system data
/// folder (one folder per host/share/path), refreshed on every call.
/// </summary>
public sealed class SmbMountService
{
    private readonly string _cacheRoot;
    private readonly ILogger<SmbMountService>? _logger;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);

    public SmbMountService(SystemDataDirectory systemDir, ILogger<SmbMountService>? logger = null)
    {
        _cacheRoot = systemDir.For("smb-mirror");
        _logger = logger;
    }

    /// <summary>
    /// Returns the local root of <paramref name="share"/>, syncing the mirror first where one is used.
    /// Calls for the same location are serialised; a failed sync throws.
    /// </summary>
    public async Task<string> EnsureMountedAsync(SmbShareUri share, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(share);
        if (OperatingSystem.IsWindows())
        {
            var unc = $@"\\{share.Host}\{share.Share}";
            return string.IsNullOrEmpty(share.Path) ? unc : Path.Combine(unc, share.Path.Replace('/', '\\'));
        }

        var localRoot = Path.Combine(_cacheRoot, CacheFolderName(share));
        var gate = _gates.GetOrAdd(localRoot, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = await SmbUserspaceMirror.SyncAsync(share, localRoot, _logger, ct).ConfigureAwait(false);
            return result.LocalRoot;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>A readable, collision-free folder name: host_share plus a hash of host, share and path.</summary>
    private static string CacheFolderName(SmbShareUri share)
    {
        var key = $"{share.Host}\n{share.Share}\n{share.Path}".ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant();
        var readable = string.Concat($"{share.Host}_{share.Share}".Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_'));
        return $"{readable}_{hash}";
    }
}
