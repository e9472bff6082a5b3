/*
 * Manages plugin-development workspaces on disk under one root directory: creates them from
 * templates, edits their metadata, manages the files under src/, stores a chat.json document, and
 * zips src/ for validation or download through PluginPackageReader. Every path a caller supplies
 * is normalized, checked against PluginWorkspaceStructureRules and then resolved by
 * ResolveSrcPath, which refuses anything outside the workspace's src/ folder. Mutations of an
 * existing workspace are serialized by a per-workspace lock object, and most of them update
 * ModifiedAt in workspace.json. After the disk change succeeds, they raise WorkspaceChanged.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelreLia.Plugins;

/// <summary>
/// On-disk plugin-dev workspaces: one directory per
/// workspace — workspace.json metadata + src/ tree + optional chat.json — all
/// owned by the REST layer (CRUD only; compilation/runtime stays in the app
/// via PluginHost).
/// </summary>
public sealed class PluginWorkspaceService
{
    /// <summary>
    /// Plugin ids are lowercase alphanumeric segments joined by single dots or hyphens. For
    /// example, "com.example.device" and "my-plugin" match, but "com..device", "-x" and
    /// "Com.Example" do not.
    /// </summary>
    private static readonly Regex PluginIdPattern = new("^[a-z0-9]+([.\\-][a-z0-9]+)*$", RegexOptions.Compiled);
    /// <summary>
    /// Used for workspace.json in both directions: it writes camelCase, indented JSON and reads
    /// property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// Absolute root path with no trailing separator. Each workspace is a direct child directory
    /// named by its id.
    /// </summary>
    private readonly string _root;
    private readonly PluginPackageReader _reader;
    /// <summary>
    /// One lock object per workspace id, created on first use. Because the comparer ignores case,
    /// "ABC" and "abc" share a lock, matching the case-insensitive path check in ResolveSrcPath.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fires with (workspaceId, kind) after every mutation so live app
    /// instances can apply the same save+reload as AI edits.
    /// kinds: "files" (tree write/rename/delete), "chat", "workspace",
    /// "deleted".
    /// </summary>
    public event Action<string, string>? WorkspaceChanged;

    public PluginWorkspaceService(string rootDir, PluginPackageReader reader)
    {
        // Normalizing to a full path without a trailing separator keeps Path.Combine results
        // predictable for every later workspace path.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
        _reader = reader;
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Directories without a readable workspace.json are skipped, because TryReadInfo returns null
    /// for them. The newest-modified workspaces come first.
    /// </summary>
    public IReadOnlyList<PluginWorkspaceInfo> List() =>
        Directory.EnumerateDirectories(_root)
            .Select(dir => TryReadInfo(Path.GetFileName(dir)))
            .Where(info => info is not null)
            .Select(info => info!)
            .OrderByDescending(info => info.ModifiedAt)
            .ToList();

    /// <summary>
    /// An invalid id returns null here instead of throwing, so a malformed id looks the same as an
    /// unknown one.
    /// </summary>
    public PluginWorkspaceInfo? Get(string workspaceId)
        => !IsValidWorkspaceId(workspaceId) ? null : TryReadInfo(workspaceId);

    /// <summary>
    /// Creates a new workspace. Validation happens before anything is written, so a bad name or
    /// plugin id leaves no directory behind.
    /// </summary>
    public PluginWorkspaceInfo Create(string name, string pluginId, string template)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("name is required");
        if (string.IsNullOrWhiteSpace(pluginId) || !PluginIdPattern.IsMatch(pluginId))
            throw new ArgumentException($"pluginId '{pluginId}' is invalid (lowercase reverse-DNS: [a-z0-9.-], e.g. com.example.device)");

        var templateFiles = PluginWorkspaceTemplates.GetFiles(template, pluginId, name.Trim());
        // The "N" format gives 32 hex digits with no hyphens, which always passes
        // IsValidWorkspaceId.
        var id = Guid.NewGuid().ToString("N");
        var srcDir = Path.Combine(WorkspaceDir(id), "src");
        // src/ must exist before the loop, because ResolveSrcPath goes through SrcDir, and SrcDir
        // throws when the folder is missing.
        Directory.CreateDirectory(srcDir);
        foreach (var (relativePath, content) in templateFiles)
        {
            // Full validation too (id/name rules, charset, providers/ roots) so
            // a future template can't seed a tree the server itself rejects.
            var target = ResolveSrcPath(id, PluginWorkspaceStructureRules.NormalizePath(relativePath));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, content);
        }

        var now = DateTime.UtcNow;
        var meta = new PluginWorkspaceMetadata
        {
            Id = id, Name = name.Trim(), PluginId = pluginId,
            Template = template.ToLowerInvariant(), CreatedAt = now, ModifiedAt = now,
        };
        // Metadata is written last. A failure while seeding files therefore leaves a directory
        // that List skips, since it has no workspace.json.
        SaveMetadata(meta);
        WorkspaceChanged?.Invoke(id, "workspace");
        return ToInfo(meta);
    }

    /// <summary>
    /// A null name or llmEndpointId leaves that field unchanged. A blank name is also ignored. An
    /// empty llmEndpointId clears the stored endpoint to null.
    /// </summary>
    public PluginWorkspaceInfo Update(string workspaceId, string? name, string? llmEndpointId)
    {
        lock (LockFor(workspaceId))
        {
            // Throws PluginWorkspaceNotFoundException when workspace.json is missing, so Update
            // never creates a workspace.
            var meta = ReadMetadata(workspaceId);
            if (!string.IsNullOrWhiteSpace(name))
                meta.Name = name.Trim();
            if (llmEndpointId is not null)
                meta.LlmEndpointId = llmEndpointId.Length == 0 ? null : llmEndpointId;
            meta.ModifiedAt = DateTime.UtcNow;
            SaveMetadata(meta);
            WorkspaceChanged?.Invoke(workspaceId, "workspace");
            return ToInfo(meta);
        }
    }

    public void Delete(string workspaceId)
    {
        // The gate is kept in a local so the same object is released even after the dictionary
        // entry is removed.
        var gate = LockFor(workspaceId);
        lock (gate)
        {
            var dir = WorkspaceDir(workspaceId);
            if (!Directory.Exists(dir))
                throw new PluginWorkspaceNotFoundException(workspaceId);
            Directory.Delete(dir, recursive: true);
        }
        // The lock entry is dropped only after the directory is gone. A later call with the same
        // id gets a fresh lock object.
        _locks.TryRemove(workspaceId, out _);
        WorkspaceChanged?.Invoke(workspaceId, "deleted");
    }

    /// <summary>
    /// Lists every file and directory under src/ recursively, with '/'-separated relative paths
    /// sorted case-insensitively. Directories report a size of 0.
    /// </summary>
    public IReadOnlyList<PluginWorkspaceFileEntry> ListFiles(string workspaceId)
    {
        var srcDir = SrcDir(workspaceId);
        var entries = new List<PluginWorkspaceFileEntry>();
        foreach (var full in Directory.EnumerateFileSystemEntries(srcDir, "*", SearchOption.AllDirectories))
        {
            // The display name is the text after the last '/'. For "providers/x.lua" that is
            // "x.lua". For a top-level "main.lua", LastIndexOf returns -1, so the slice starts at
            // 0 and the whole path is used.
            var rel = Path.GetRelativePath(srcDir, full).Replace('\\', '/');
            var isDir = Directory.Exists(full);
            var info = new FileInfo(full);
            entries.Add(new PluginWorkspaceFileEntry(
                rel, rel[(rel.LastIndexOf('/') + 1)..],
                isDir, isDir ? 0 : info.Length,
                isDir ? Directory.GetLastWriteTimeUtc(full) : info.LastWriteTimeUtc));
        }
        return entries.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The safe on-disk path behind a relative tree path, or null when
    /// it doesn't exist (callers respond 404).</summary>
    public string? GetFilePath(string workspaceId, string path)
    {
        // Missing files and existing directories both return null. A path that escapes src/ throws
        // instead.
        var full = ResolveSrcPath(workspaceId, PluginWorkspaceStructureRules.NormalizePath(path));
        return File.Exists(full) ? full : null;
    }

    public void WriteTextFile(string workspaceId, string path, string content)
    {
        var normalized = PluginWorkspaceStructureRules.NormalizePath(path);
        // The rule is checked against the UTF-8 byte count, not the character count. For example,
        // "é" counts as 2 bytes.
        var size = System.Text.Encoding.UTF8.GetByteCount(content);
        PluginWorkspaceStructureRules.EnsureWriteAllowed(normalized, size);
        // Path rules are checked before taking the lock. Only the disk write and the ModifiedAt
        // update are serialized.
        lock (LockFor(workspaceId))
        {
            var full = ResolveSrcPath(workspaceId, normalized);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
            TouchModified(workspaceId);
        }
        WorkspaceChanged?.Invoke(workspaceId, "files");
    }

    /// <summary>Binary-capable path-addressed upload for PUT /files/{path}.</summary>
    public async Task WriteFileAsync(string workspaceId, string path, Stream content, CancellationToken ct = default)
    {
        var normalized = PluginWorkspaceStructureRules.NormalizePath(path);
        // A size of 0 checks only the path, so a disallowed path is rejected before any of the
        // stream is read.
        PluginWorkspaceStructureRules.EnsureWriteAllowed(normalized, 0); // cheap path gate pre-read
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // The upload is fully buffered in memory, in 80 KiB chunks, so its final size is known
        // before anything touches the disk.
        while ((read = await content.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // The size rule runs again as soon as the buffer passes MaxAssetFileBytes, instead of
            // only after the stream ends.
            if (buffer.Length > PluginWorkspaceStructureRules.MaxAssetFileBytes)
            {
                PluginWorkspaceStructureRules.EnsureWriteAllowed(normalized, buffer.Length);
            }
        }
        // This final check covers uploads that never exceeded the asset limit but may still break
        // a tighter per-path limit.
        PluginWorkspaceStructureRules.EnsureWriteAllowed(normalized, buffer.Length);
        lock (LockFor(workspaceId))
        {
            var full = ResolveSrcPath(workspaceId, normalized);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, buffer.ToArray());
            TouchModified(workspaceId);
        }
        WorkspaceChanged?.Invoke(workspaceId, "files");
    }

    /// <summary>
    /// Renames or moves either a file or a whole directory inside src/. The entry file named in
    /// plugin.json is protected the same way it is for deletion.
    /// </summary>
    public void Rename(string workspaceId, string fromPath, string toPath)
    {
        var fromN = PluginWorkspaceStructureRules.NormalizePath(fromPath);
        var toN = PluginWorkspaceStructureRules.NormalizePath(toPath);
        lock (LockFor(workspaceId))
        {
            // The entry file is read under the lock, so a concurrent plugin.json write cannot
            // change it between this check and the move.
            var entryFile = CurrentEntryFile(workspaceId);
            PluginWorkspaceStructureRules.EnsureRemoveAllowed(fromN, entryFile);
            var from = ResolveSrcPath(workspaceId, fromN);
            var to = ResolveSrcPath(workspaceId, toN);
            if (Directory.Exists(from))
            {
                PluginWorkspaceStructureRules.EnsureDirectoryAllowed(toN);
                // Every file that would land under the new directory is checked against the write
                // rules before anything moves. A single disallowed file aborts the whole rename
                // with nothing changed.
                foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(from, file).Replace('\\', '/');
                    PluginWorkspaceStructureRules.EnsureWriteAllowed(toN + "/" + rel, new FileInfo(file).Length);
                }
                // Existing targets are refused rather than merged or overwritten.
                if (Directory.Exists(to))
                    throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation("invalid-path", $"'{toN}' already exists"));
                // Missing parent folders of the destination are created, so a move into a new
                // subfolder works.
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                Directory.Move(from, to);
            }
            else if (File.Exists(from))
            {
                PluginWorkspaceStructureRules.EnsureWriteAllowed(toN, new FileInfo(from).Length);
                if (File.Exists(to))
                    throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation("invalid-path", $"'{toN}' already exists"));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Move(from, to);
            }
            else
            {
                throw new FileNotFoundException($"'{fromN}' does not exist in the workspace");
            }
            TouchModified(workspaceId);
        }
        WorkspaceChanged?.Invoke(workspaceId, "files");
    }

    /// <summary>
    /// Deleting a directory removes its whole subtree. A path that is neither a file nor a
    /// directory throws FileNotFoundException and leaves ModifiedAt unchanged.
    /// </summary>
    public void DeleteFile(string workspaceId, string path)
    {
        var normalized = PluginWorkspaceStructureRules.NormalizePath(path);
        lock (LockFor(workspaceId))
        {
            var entryFile = CurrentEntryFile(workspaceId);
            PluginWorkspaceStructureRules.EnsureRemoveAllowed(normalized, entryFile);
            var full = ResolveSrcPath(workspaceId, normalized);
            if (Directory.Exists(full))
                Directory.Delete(full, recursive: true);
            else if (File.Exists(full))
                File.Delete(full);
            else
                throw new FileNotFoundException($"'{normalized}' does not exist in the workspace");
            TouchModified(workspaceId);
        }
        WorkspaceChanged?.Invoke(workspaceId, "files");
    }

    /// <summary>Raw chat.json body, or null when the workspace has no chat yet.</summary>
    public string? ReadChatJson(string workspaceId)
    {
        // Reads happen under the same lock as writes, so a reader never sees a partly written
        // chat.json.
        lock (LockFor(workspaceId))
        {
            var path = ChatPath(workspaceId);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    /// <summary>
    /// The JSON body is stored as given, with no parsing. Unlike file edits, chat writes do not
    /// update ModifiedAt.
    /// </summary>
    public void WriteChatJson(string workspaceId, string json)
    {
        lock (LockFor(workspaceId))
            File.WriteAllText(ChatPath(workspaceId), json);
        WorkspaceChanged?.Invoke(workspaceId, "chat");
    }

    /// <summary>
    /// Raises "chat" even when there was no chat.json to delete.
    /// </summary>
    public void DeleteChatJson(string workspaceId)
    {
        lock (LockFor(workspaceId))
        {
            var path = ChatPath(workspaceId);
            if (File.Exists(path))
                File.Delete(path);
        }
        WorkspaceChanged?.Invoke(workspaceId, "chat");
    }

    /// <summary>
    /// Only a workspace with workspace.json can hold a chat. Without this check, a valid but
    /// unknown id would fail with a directory error instead of PluginWorkspaceNotFoundException.
    /// </summary>
    private string ChatPath(string workspaceId)
    {
        var dir = WorkspaceDir(workspaceId);
        if (!File.Exists(Path.Combine(dir, "workspace.json")))
            throw new PluginWorkspaceNotFoundException(workspaceId);
        return Path.Combine(dir, "chat.json");
    }

    /// <summary>Validation-only pass over the exact code Install would run.</summary>
    public async Task<IReadOnlyList<string>> ValidateAsync(string workspaceId, CancellationToken ct = default)
    {
        // The zip comes from ZipSrc, which PackAsync also uses, so validation and packing read
        // identical bytes.
        var zip = ZipSrc(workspaceId);
        try
        {
            await _reader.ReadAsync(new MemoryStream(zip), ct);
            return [];
        }
        catch (PluginValidationException invalid)
        {
            // Only PluginValidationException becomes an error list. Any other exception from the
            // reader propagates to the caller.
            return invalid.Errors;
        }
    }

    /// <summary>The src/ tree zipped (GET .../pack) along with the Install file name.</summary>
    public async Task<(byte[] Bytes, string FileName)> PackAsync(string workspaceId, CancellationToken ct = default)
    {
        // Unlike ValidateAsync, a validation failure here propagates, so an invalid tree cannot be
        // packed.
        var bytes = ZipSrc(workspaceId);
        var package = await _reader.ReadAsync(new MemoryStream(bytes), ct); // validated on the way out
        // The file name comes from the parsed manifest, not the workspace metadata. For example,
        // id "com.example.device" and version "1.0.0" give "com.example.device-1.0.0.bpplugin".
        return (bytes, $"{package.Manifest.Id}-{package.Manifest.Version}.bpplugin");
    }

    /// <summary>
    /// Only ASCII letters, digits and '-' are allowed. Separators and dots are excluded, so an id
    /// like ".." or "a/b" can never reach Path.Combine.
    /// </summary>
    private static bool IsValidWorkspaceId(string id)
        => !string.IsNullOrWhiteSpace(id) && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private string WorkspaceDir(string workspaceId)
    {
        if (!IsValidWorkspaceId(workspaceId))
            throw new PluginWorkspaceNotFoundException(workspaceId);
        return Path.Combine(_root, workspaceId);
    }

    /// <summary>
    /// Every file operation goes through here, so a workspace whose src/ folder is missing is
    /// reported as not found.
    /// </summary>
    private string SrcDir(string workspaceId)
    {
        var dir = Path.Combine(WorkspaceDir(workspaceId), "src");
        if (!Directory.Exists(dir))
            throw new PluginWorkspaceNotFoundException(workspaceId);
        return dir;
    }

    /// <summary>Resolves a relative src/ path, refusing anything that escapes the
    /// tree.</summary>
    private string ResolveSrcPath(string workspaceId, string normalizedPath)
    {
        // src is trimmed and the separator is added back for the prefix check. Otherwise a sibling
        // such as "src2" would also match.
        var src = Path.TrimEndingDirectorySeparator(Path.GetFullPath(SrcDir(workspaceId)));
        var full = Path.GetFullPath(Path.Combine(src, normalizedPath.Replace('/', Path.DirectorySeparatorChar)));
        // Examples: "../workspace.json" resolves to the workspace folder itself, and an empty path
        // resolves to src exactly. Neither starts with src plus a separator, so both are rejected.
        if (!full.StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation("invalid-path", $"'{normalizedPath}' escapes the workspace"));
        return full;
    }

    /// <summary>
    /// GetOrAdd may run the factory twice under contention, but it stores one object, so every
    /// caller locks the same instance.
    /// </summary>
    private object LockFor(string workspaceId) => _locks.GetOrAdd(workspaceId, _ => new object());

    private string MetadataPath(string workspaceId) => Path.Combine(WorkspaceDir(workspaceId), "workspace.json");

    private PluginWorkspaceMetadata ReadMetadata(string workspaceId)
    {
        var path = MetadataPath(workspaceId);
        if (!File.Exists(path))
            throw new PluginWorkspaceNotFoundException(workspaceId);
        // A file that deserializes to null, such as the JSON literal null, counts as not found.
        // Malformed JSON throws JsonException instead.
        return JsonSerializer.Deserialize<PluginWorkspaceMetadata>(File.ReadAllText(path), JsonOpts)
               ?? throw new PluginWorkspaceNotFoundException(workspaceId);
    }

    private void SaveMetadata(PluginWorkspaceMetadata meta) =>
        File.WriteAllText(MetadataPath(meta.Id), JsonSerializer.Serialize(meta, JsonOpts));

    /// <summary>
    /// Does not take the lock itself. Every caller shown already holds the workspace lock when
    /// calling it.
    /// </summary>
    private void TouchModified(string workspaceId)
    {
        var meta = ReadMetadata(workspaceId);
        meta.ModifiedAt = DateTime.UtcNow;
        SaveMetadata(meta);
    }

    /// <summary>Best-effort metadata read for listings: null when the directory
    /// has no workspace.json (or it's unreadable).</summary>
    private PluginWorkspaceInfo? TryReadInfo(string workspaceId)
    {
        // Only a missing workspace and unparseable JSON give null. Other I/O errors still
        // propagate to List or Get.
        try
        {
            return ToInfo(ReadMetadata(workspaceId));
        }
        catch (PluginWorkspaceNotFoundException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The manifest name and version are extra details. A missing or invalid plugin.json leaves
    /// them null and does not stop the metadata from being returned.
    /// </summary>
    private PluginWorkspaceInfo ToInfo(PluginWorkspaceMetadata meta)
    {
        string? manifestName = null, manifestVersion = null;
        try
        {
            var manifestPath = Path.Combine(WorkspaceDir(meta.Id), "src", "plugin.json");
            if (File.Exists(manifestPath))
            {
                var manifest = PluginManifest.Parse(File.ReadAllText(manifestPath));
                manifestName = manifest.Name;
                manifestVersion = manifest.Version;
            }
        }
        catch (PluginValidationException) { /* header invalid mid-edit: leave null */ }
        return new PluginWorkspaceInfo(
            meta.Id, meta.Name, meta.PluginId, meta.Template, meta.CreatedAt, meta.ModifiedAt, meta.LlmEndpointId,
            manifestName, manifestVersion);
    }

    /// <summary>Current declared entry from src/plugin.json, falling back to main.lua.</summary>
    private string CurrentEntryFile(string workspaceId)
    {
        try
        {
            var manifestPath = Path.Combine(SrcDir(workspaceId), "plugin.json");
            if (File.Exists(manifestPath))
            {
                var entry = PluginManifest.Parse(File.ReadAllText(manifestPath)).Entry;
                if (!string.IsNullOrWhiteSpace(entry))
                    return entry.Replace('\\', '/').Trim('/');
            }
        }
        catch (PluginValidationException)
        {
            // Invalid mid-edit manifest: no declared entry to protect.
        }
        // "main.lua" is used when plugin.json is absent, invalid or declares a blank entry.
        return "main.lua";
    }

    /// <summary>
    /// Zips src/ under the workspace lock, so the archive is a consistent snapshot with no
    /// half-finished writes.
    /// </summary>
    private byte[] ZipSrc(string workspaceId)
    {
        lock (LockFor(workspaceId))
        {
            var srcDir = SrcDir(workspaceId);
            using var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes the zip's central directory, so ToArray must run after that.
            using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                // Files are added in ordinal path order, so the same tree always produces entries
                // in the same order.
                foreach (var file in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var rel = Path.GetRelativePath(srcDir, file).Replace('\\', '/');
                    archive.CreateEntryFromFile(file, rel, System.IO.Compression.CompressionLevel.Optimal);
                }
            }
            return ms.ToArray();
        }
    }
}
