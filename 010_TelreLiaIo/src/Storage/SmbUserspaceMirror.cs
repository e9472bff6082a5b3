/*
 * Mirrors a folder on an SMB2 share into a local directory, running the SMB client in-process.
 * Sync resolves the host, connects over direct TCP, logs in, connects to the share tree, then
 * walks the remote folder depth-first, downloading files that are new or changed. The walk shares
 * two counters and a set of kept local paths with the pruning step, which afterwards deletes local
 * files the walk did not see. Tree, session and connection are released in reverse order by nested
 * finally blocks, so each is closed even when an inner step throws. Each download goes to a
 * ".partial" file that replaces the target only once complete.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace TelreLia.Io.Storage;

/// <summary>
/// Userspace SMB2 mirror. Connects to the share (share name + path prefix), mirrors it into a local root
/// and removes local files that disappeared remotely.
/// </summary>
public static class SmbUserspaceMirror
{
    /// <summary>
    /// Only files count toward this cap, not directories; once it is reached, every directory still
    /// being listed returns at its next file, though subdirectories met earlier are still entered
    /// and created locally.
    /// </summary>
    const int MaxFiles = 5000;

    /// <summary>
    /// RemoteFiles counts every file visited, whether already current or downloaded; Downloaded
    /// counts only copies made; Pruned counts local files deleted.
    /// </summary>
    public sealed record SyncResult(string LocalRoot, int RemoteFiles, int Downloaded, int Pruned);

    /// <summary>
    /// Runs the blocking Sync on a thread-pool thread; a token already cancelled before start keeps
    /// it from running at all.
    /// </summary>
    public static Task<SyncResult> SyncAsync(SmbShareUri share, string localRoot, ILogger? logger = null, CancellationToken ct = default) =>
        Task.Run(() => Sync(share, localRoot, logger, ct), ct);

    public static SyncResult Sync(SmbShareUri share, string localRoot, ILogger? logger = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(share);
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);

        // Made absolute so the containment check and keep-set lookups compare against children and
        // enumerated files that are also passed through Path.GetFullPath.
        localRoot = Path.GetFullPath(localRoot);
        Directory.CreateDirectory(localRoot);

        var address = ResolveAddress(share.Host);
        var client = new SMB2Client();
        if (!client.Connect(address, SMBTransportType.DirectTCPTransport))
            throw new InvalidOperationException($"SMB connect to {share.Host} failed.");

        try
        {
            var domain = string.Empty;
            var user = share.Username ?? "";
            var pass = share.Password ?? "";
            // Tries an empty domain first and retries once with "WORKGROUP"; the status of the
            // last attempt is the one reported.
            var login = client.Login(domain, user, pass);
            if (login != NTStatus.STATUS_SUCCESS)
                login = client.Login("WORKGROUP", user, pass);
            if (login != NTStatus.STATUS_SUCCESS)
                throw new InvalidOperationException($"SMB login to {share.Host} failed ({login}). Check username/password.");

            try
            {
                var treeConn = client.TreeConnect(share.Share, out var status);
                if (status != NTStatus.STATUS_SUCCESS || treeConn is null)
                    throw new InvalidOperationException($"SMB tree connect to '{share.Share}' failed ({status}).");

                try
                {
                    // For example "/media/clips/" becomes "media\clips"; an empty or blank path
                    // becomes "", meaning the share root.
                    var remotePrefix = ToSmbPath(share.Path);
                    var copied = 0;
                    var remoteFiles = 0;
                    // Case-insensitive set of full local paths of every remote file and directory
                    // visited; pruning removes anything outside it.
                    var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    MirrorDirectory(client, treeConn, remotePrefix, localRoot, localRoot, ref copied, ref remoteFiles, keep, logger, ct);
                    // A walk that reached MaxFiles may have left files unvisited; they are
                    // unknown, so nothing is pruned.
                    var pruned = remoteFiles >= MaxFiles ? 0 : PruneLocal(localRoot, keep, logger);

                    if (logger is not null)
                        logger.LogInformation(
                            "SMB userspace mirror synced at {Local} ({Remote} remote, {Downloaded} downloaded, {Pruned} pruned from {Host}/{Share}/{Path})",
                            localRoot, remoteFiles, copied, pruned, share.Host, share.Share, share.Path);

                    return new SyncResult(localRoot, remoteFiles, copied, pruned);
                }
                finally
                {
                    treeConn.Disconnect();
                }
            }
            finally
            {
                client.Logoff();
            }
        }
        finally
        {
            client.Disconnect();
        }
    }

    /// <summary>
    /// Opens the remote directory, lists it, and closes the handle before processing entries, so
    /// recursion never holds more than the current listing open.
    /// </summary>
    static void MirrorDirectory(
        SMB2Client client,
        ISMBFileStore store,
        string remoteDir,
        string localDir,
        string localRoot,
        ref int copied,
        ref int remoteFiles,
        HashSet<string> keep,
        ILogger? logger,
        CancellationToken ct)
    {
        // Cancellation is checked per directory and per entry; the exception unwinds through
        // Sync's finally blocks, which still disconnect.
        ct.ThrowIfCancellationRequested();
        // Created before listing, so empty remote folders also appear locally.
        Directory.CreateDirectory(localDir);

        object? handle = null;
        var stat = store.CreateFile(
            out handle,
            out _,
            remoteDir,
            AccessMask.GENERIC_READ,
            FileAttributes.Directory,
            ShareAccess.Read | ShareAccess.Write,
            CreateDisposition.FILE_OPEN,
            CreateOptions.FILE_DIRECTORY_FILE,
            securityContext: null);

        if (stat != NTStatus.STATUS_SUCCESS || handle is null)
            throw new InvalidOperationException($"SMB open directory '{remoteDir}' failed ({stat}).");

        List<QueryDirectoryFileInformation>? entries;
        try
        {
            // STATUS_NO_MORE_FILES is accepted as an empty listing, and a null list is treated as
            // empty below.
            stat = store.QueryDirectory(out entries, handle, "*", FileInformationClass.FileDirectoryInformation);
            if (stat != NTStatus.STATUS_SUCCESS && stat != NTStatus.STATUS_NO_MORE_FILES)
                throw new InvalidOperationException($"SMB list '{remoteDir}' failed ({stat}).");
        }
        finally
        {
            store.CloseFile(handle);
        }

        foreach (var entry in entries ?? new List<QueryDirectoryFileInformation>())
        {
            ct.ThrowIfCancellationRequested();
            if (entry is not FileDirectoryInformation info)
                continue;
            var name = info.FileName;
            if (name is "." or "..")
                continue;

            // At the share root remoteDir is empty, so the child path is just the name.
            var remoteChild = string.IsNullOrEmpty(remoteDir) ? name : $"{remoteDir}\\{name}";
            // A name that resolves outside localRoot is skipped: with root C:\m, a child resolving
            // to C:\x fails the "C:\m\" prefix test.
            var localChild = Path.GetFullPath(Path.Combine(localDir, name));
            if (!localChild.StartsWith(localRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(localChild, localRoot, StringComparison.OrdinalIgnoreCase))
                continue;

            // Directories are kept and entered before the cap is checked, so the cap never stops
            // descent.
            if (info.FileAttributes.HasFlag(FileAttributes.Directory))
            {
                keep.Add(localChild);
                MirrorDirectory(client, store, remoteChild, localChild, localRoot, ref copied, ref remoteFiles, keep, logger, ct);
                continue;
            }

            // Returning here leaves the rest of this directory unvisited and out of keep, which is
            // why Sync skips pruning at the cap.
            if (remoteFiles >= MaxFiles)
            {
                logger?.LogWarning("SMB mirror hit max file count ({Max}); stopping.", MaxFiles);
                return;
            }

            // Counted and kept before the freshness check so files skipped as current are not
            // pruned.
            remoteFiles++;
            keep.Add(localChild);

            if (File.Exists(localChild))
            {
                try
                {
                    var localInfo = new FileInfo(localChild);
                    var remoteTime = info.LastWriteTime.ToUniversalTime();
                    // Skips when sizes match and the local time is at most 2 s older: remote
                    // 10:00:05 with local 10:00:04 is skipped, local 10:00:02 is downloaded.
                    if (localInfo.Length == info.EndOfFile &&
                        localInfo.LastWriteTimeUtc >= remoteTime.AddSeconds(-2))
                        continue;
                }
                catch { /* download */ }
            }

            DownloadFile(client, store, remoteChild, localChild, logger, ct);
            try
            {
                // Stamps the remote time locally so the next sync's comparison sees the file as
                // current; a failure here still counts the copy.
                File.SetLastWriteTimeUtc(localChild, info.LastWriteTime.ToUniversalTime());
            }
            catch { /* best effort */ }
            copied++;
        }
    }

    /// <summary>
    /// Deletes local files outside keep, then removes empty directories outside keep; delete
    /// failures are logged at debug level and skipped.
    /// </summary>
    static int PruneLocal(string localRoot, HashSet<string> keep, ILogger? logger)
    {
        var pruned = 0;
        if (!Directory.Exists(localRoot))
            return 0;

        foreach (var file in Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(file);
            if (keep.Contains(full))
                continue;
            // Leftover ".partial" files are never pruned; a later download of the same file
            // overwrites them through FileMode.Create.
            if (full.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                File.Delete(full);
                pruned++;
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "SMB mirror could not prune {Path}", full);
            }
        }

        // Longest paths first, so a child directory is removed before its parent is tested for
        // emptiness.
        foreach (var dir in Directory.EnumerateDirectories(localRoot, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            var full = Path.GetFullPath(dir);
            if (keep.Contains(full))
                continue;
            try
            {
                // Deletes only directories that are empty at this moment; any error is swallowed
                // and the directory stays.
                if (!Directory.EnumerateFileSystemEntries(full).Any())
                    Directory.Delete(full, false);
            }
            catch
            {
                /* not empty */
            }
        }

        return pruned;
    }

    static void DownloadFile(SMB2Client client, ISMBFileStore store, string remotePath, string localPath, ILogger? logger, CancellationToken ct)
    {
        object? handle = null;
        var stat = store.CreateFile(
            out handle,
            out _,
            remotePath,
            AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
            FileAttributes.Normal,
            ShareAccess.Read,
            CreateDisposition.FILE_OPEN,
            CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT,
            securityContext: null);

        if (stat != NTStatus.STATUS_SUCCESS || handle is null)
            throw new InvalidOperationException($"SMB open file '{remotePath}' failed ({stat}).");

        // If reading fails, the exception propagates and the existing local file stays untouched;
        // only the ".partial" file is left behind.
        var partial = localPath + ".partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            using var fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
            long offset = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Reads sequential chunks of up to client.MaxReadSize bytes, advancing the offset
                // by what came back, until end-of-file status or an empty read.
                stat = store.ReadFile(out var data, handle, offset, (int)client.MaxReadSize);
                if (stat != NTStatus.STATUS_SUCCESS && stat != NTStatus.STATUS_END_OF_FILE)
                    throw new InvalidOperationException($"SMB read '{remotePath}' failed ({stat}).");
                if (stat == NTStatus.STATUS_END_OF_FILE || data is null || data.Length == 0)
                    break;
                fs.Write(data, 0, data.Length);
                offset += data.Length;
            }

            // Forces the data to disk before the rename below makes the file visible under its
            // real name.
            fs.Flush(true);
        }
        finally
        {
            store.CloseFile(handle);
        }

        // The target is deleted first because File.Move without an overwrite flag fails when the
        // destination exists.
        if (File.Exists(localPath))
            File.Delete(localPath);
        File.Move(partial, localPath);
        logger?.LogDebug("SMB mirrored {Remote} → {Local}", remotePath, localPath);
    }

    static string ToSmbPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        return path.Replace('/', '\\').Trim('\\');
    }

    /// <summary>
    /// An IP literal is used directly; otherwise the first IPv4 result is preferred, then any
    /// address, and an empty lookup throws.
    /// </summary>
    static IPAddress ResolveAddress(string host)
    {
        if (IPAddress.TryParse(host, out var ip))
            return ip;
        var addrs = Dns.GetHostAddresses(host);
        return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
               ?? addrs.FirstOrDefault()
               ?? throw new InvalidOperationException($"Could not resolve host '{host}'.");
    }
}
