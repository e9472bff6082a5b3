/*
 * Lists the image and video files under a root folder as records with '/'-separated relative
 * paths, sizes and Unix-second timestamps, and maps such a relative path back to an absolute file
 * inside that root. List and ResolveFile normalize the root the same way and both filter by
 * KindForExtension, so a path that List returns should resolve to the same file. ToLuaRows
 * flattens the records into string-keyed dictionaries. The only shared state is the two read-only
 * extension sets.
 */
using System.IO;

namespace TelreLia.Plugins;

/// <summary>
/// Lightweight media library helpers (image/video only), with rows shaped for Lua scripts.
/// </summary>
public static class InteractiveMediaFolder {
    /// <summary>Default cap on listed files after extension filter.</summary>
    public const int DefaultMaxFiles = 2000;

    /// <summary>
    /// Lookups ignore case, so ".JPG" matches ".jpg"; KindForExtension checks this set before the
    /// video set.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".heic", ".heif",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) {
        ".mp4", ".webm", ".mov", ".m4v", ".ogg",
    };

    /// <summary>
    /// Kind is "image" or "video", Path is relative to the root with '/' separators, and ModifiedAt
    /// and CreatedAt are whole seconds since the Unix epoch.
    /// </summary>
    public sealed record MediaItem(
        string Name,
        string Path,
        string Kind,
        long Size,
        long ModifiedAt,
        long CreatedAt);

    /// <summary>
    /// Lists image/video files under <paramref name="rootPath"/>. Paths are relative POSIX paths
    /// (no leading slash) safe for <see cref="ResolveFile"/>.
    /// </summary>
    public static IReadOnlyList<MediaItem> List(string rootPath, bool recursive = false, int maxFiles = DefaultMaxFiles) {
        if (string.IsNullOrWhiteSpace(rootPath)) {
            return Array.Empty<MediaItem>();
        }
        string root;
        try {
            // Taking the full path and trimming the trailing separator makes "C:\media\" and
            // "C:\media" the same root; a path that cannot be normalized gives an empty list
            // instead of throwing.
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath.Trim()));
        } catch {
            return Array.Empty<MediaItem>();
        }
        if (!Directory.Exists(root)) {
            return Array.Empty<MediaItem>();
        }
        // Forces the limit into 1..10000, so 0 becomes 1 and 50000 becomes 10000; the list's
        // starting capacity is never above 256.
        maxFiles = Math.Clamp(maxFiles, 1, 10000);
        var list = new List<MediaItem>(Math.Min(256, maxFiles));
        IEnumerable<string> files;
        try {
            // AttributesToSkip = 0 means hidden and system files are also enumerated, so the name
            // filters below decide what is excluded; IgnoreInaccessible skips folders that cannot
            // be read.
            files = Directory.EnumerateFiles(root, "*", new EnumerationOptions {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = true,
                AttributesToSkip = 0,
                MatchType = MatchType.Win32,
            });
        } catch {
            return Array.Empty<MediaItem>();
        }
        foreach (var filePath in files) {
            // Only files that passed every filter are added, so the cap counts kept items, not
            // files scanned.
            if (list.Count >= maxFiles) {
                break;
            }
            string ext;
            try {
                ext = Path.GetExtension(filePath);
            } catch {
                continue;
            }
            var kind = KindForExtension(ext);
            if (kind == null) {
                continue;
            }
            var fileName = Path.GetFileName(filePath);
            // This tests only the file's own name; files inside an "@eaDir" folder are excluded by
            // the path check further down.
            if (fileName.StartsWith(".", StringComparison.Ordinal) ||
                fileName.StartsWith("@eaDir", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            string rel;
            try {
                rel = Path.GetRelativePath(root, filePath).Replace('\\', '/');
            } catch {
                continue;
            }
            // Any relative path that climbs out of the root or stays absolute is dropped, so each
            // returned Path stays under the root.
            if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel)) {
                continue;
            }
            // Drops files in an "@eaDir" folder at any depth, including directly under the root.
            if (rel.Contains("/@eaDir/", StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith("@eaDir/", StringComparison.OrdinalIgnoreCase) ||
                rel.Contains("/.DS_Store", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            long size = 0, modifiedAt = 0, createdAt = 0;
            try {
                // A file can disappear between enumeration and this stat, so it is skipped when it
                // no longer exists or cannot be read.
                var info = new FileInfo(filePath);
                if (!info.Exists) {
                    continue;
                }
                size = info.Length;
                modifiedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
                createdAt = new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeSeconds();
            } catch {
                continue;
            }
            list.Add(new MediaItem(
                Name: fileName,
                Path: rel,
                Kind: kind,
                Size: size,
                ModifiedAt: modifiedAt,
                CreatedAt: createdAt
            ));
        }
        return list;
    }

    /// <summary>
    /// Resolves a relative path (POSIX or OS separators) to an absolute file under
    /// <paramref name="rootPath"/>, or null when invalid/unsafe.
    /// </summary>
    public static string? ResolveFile(string rootPath, string relativePath) {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(relativePath)) {
            return null;
        }
        string root;
        string full;
        try {
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath.Trim()));
        } catch {
            return null;
        }
        // Backslashes become '/' and leading slashes are removed, so "\photos\a.jpg" becomes
        // "photos/a.jpg"; any ".." substring is rejected, which also rules out names such as
        // "a..b.jpg".
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        if (normalized.Length == 0 || normalized.Contains("..", StringComparison.Ordinal) ||
            Path.IsPathRooted(relativePath)) {
            return null;
        }
        try {
            full = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        } catch {
            return null;
        }
        // The separator is appended before the prefix test so that root "/media" does not accept
        // "/media2/x.jpg".
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) {
            return null;
        }
        // Only image or video extensions resolve, so other file types under the root return null.
        if (KindForExtension(Path.GetExtension(full)) == null) {
            return null;
        }
        if (!File.Exists(full)) {
            return null;
        }
        return full;
    }

    /// <summary>
    /// Expects the leading dot that Path.GetExtension returns; an empty or unknown extension gives
    /// null.
    /// </summary>
    public static string? KindForExtension(string extension) {
        if (string.IsNullOrEmpty(extension)) {
            return null;
        }
        if (ImageExtensions.Contains(extension)) {
            return "image";
        }
        if (VideoExtensions.Contains(extension)) {
            return "video";
        }
        return null;
    }

    /// <summary>
    /// Produces one row per item in the same order, with size and both timestamps converted to
    /// double.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, object>> ToLuaRows(IReadOnlyList<MediaItem> items) {
        var rows = new List<IReadOnlyDictionary<string, object>>(items.Count);
        foreach (var item in items) {
            rows.Add(new Dictionary<string, object> {
                ["name"] = item.Name,
                ["path"] = item.Path,
                ["kind"] = item.Kind,
                ["size"] = (double)item.Size,
                ["modifiedAt"] = (double)item.ModifiedAt,
                ["createdAt"] = (double)item.CreatedAt,
            });
        }
        return rows;
    }
}
