using System.IO.Compression;
using TelreLia.Core.Storage;

namespace TelreLia.Api.ShowLifecycle;

/// <summary>
/// Moves shows between servers as zip packages of their show folder: export packs one show's
/// folder, import unpacks a package into a new show that is not active.
/// </summary>
public sealed class ShowPackageService
{
    private readonly SystemDataDirectory _systemDir;
    private readonly ShowManifestStore _manifest;

    public ShowPackageService(SystemDataDirectory systemDir, ShowManifestStore manifest)
    {
        _systemDir = systemDir;
        _manifest = manifest;
    }

    /// <summary>
    /// Packs the folder of show <paramref name="showId"/> into a zip and returns it as a readable
    /// stream positioned at its start (a temporary file removed when the stream is closed); null
    /// when the manifest has no such show.
    /// </summary>
    public async Task<Stream?> ExportAsync(string showId, CancellationToken ct = default)
    {
        if (_manifest.List().Shows.All(s => s.Id != showId)) return null;
        var root = _manifest.GetShowRoot(showId);
        Directory.CreateDirectory(root);

        var tempDir = _systemDir.CreateDirectory("tmp");
        var stream = new FileStream(Path.Combine(tempDir, $"show-{Guid.NewGuid():N}.zip"), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        try
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var entryName = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                    var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                    entry.LastWriteTime = File.GetLastWriteTime(file);
                    // Open databases of the running show are read while they stay open.
                    await using var source = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    await using var target = entry.Open();
                    await source.CopyToAsync(target, ct).ConfigureAwait(false);
                }
            }
            stream.Position = 0;
            return stream;
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Adds a show named <paramref name="name"/> holding the content of the zip
    /// <paramref name="package"/> and returns its manifest entry. The active show stays as it is.
    /// Throws <see cref="InvalidDataException"/> when the package is not a zip or an entry would
    /// land outside the show folder.
    /// </summary>
    public async Task<ShowManifestEntry> ImportAsync(Stream package, string name, CancellationToken ct = default)
    {
        var tempDir = _systemDir.CreateDirectory("tmp");
        await using var copy = new FileStream(Path.Combine(tempDir, $"import-{Guid.NewGuid():N}.zip"), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        await package.CopyToAsync(copy, ct).ConfigureAwait(false);
        copy.Position = 0;

        using var zip = new ZipArchive(copy, ZipArchiveMode.Read);
        var probe = Path.GetFullPath(Path.Combine(tempDir, "probe"));
        var outside = zip.Entries.FirstOrDefault(e => TargetPath(probe, e.FullName) is null);
        if (outside is not null)
            throw new InvalidDataException($"Package entry '{outside.FullName}' is outside the show folder.");

        var entry = _manifest.Add(name);
        var root = Path.GetFullPath(_manifest.GetShowRoot(entry.Id));
        foreach (var item in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var target = TargetPath(root, item.FullName)!;
            if (item.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var source = item.Open();
            await using var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            await source.CopyToAsync(file, ct).ConfigureAwait(false);
        }
        return entry;
    }

    private static string? TargetPath(string root, string entryName)
    {
        var target = Path.GetFullPath(Path.Combine(root, entryName));
        return target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? target : null;
    }
}
