/*
 * Turns an uploaded plugin archive into a validated PluginPackage and later unpacks it. ReadAsync
 * buffers the stream up to a size cap, hashes it, opens it as a ZIP and normalizes every entry
 * path. It then requires plugin.json and parses any signature.json. Manifest, entry-file,
 * interactive-surface and Lua syntax errors are gathered into one list and thrown together. The
 * resulting PluginPackage keeps the raw bytes. ExtractTo reopens those bytes, runs each entry
 * through the same NormalizeEntryPath and adds a prefix check on the final path before writing
 * files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TelreLia.Scripting;

namespace TelreLia.Plugins;

/// <summary>
/// Öffnet <c>.bpplugin</c>-Pakete (ZIP) und prüft sie: Manifest-Vertrag, Einträge, interaktive Oberflächen und
/// die Lua-Dateien des Pakets.
/// </summary>
public sealed class PluginPackageReader
{
    /// <summary>Obere Größenprüfung, eine vernünftig aufgebaute Lua-Plugin-Datei erreicht diese Grenze bei Weitem nicht.</summary>
    public const long MaxPackageBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Lazy, so the Lua host is created only once a package actually contains a .lua file.
    /// </summary>
    private readonly Lazy<LuaScriptHost> _luaHost;

    public PluginPackageReader(Lazy<LuaScriptHost> luaHost)
    {
        _luaHost = luaHost;
    }

    public async Task<PluginPackage> ReadAsync(Stream package, CancellationToken ct = default)
    {
        // Vollständig lesen: Die Rohbytes werden für den Hash, den Digest und das Archiv gebraucht.
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // The length check runs before each read, so at most one chunk past the limit is buffered.
        // A stream of exactly 32 MiB ends on a zero read and is accepted. A larger one stops after
        // the chunk that pushes the length over and is refused below.
        while (buffer.Length <= MaxPackageBytes && (read = await package.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
        }

        if (buffer.Length == 0)
        {
            throw new PluginValidationException(new[] { "package is empty" });
        }

        // Copying stops once the limit is passed, so an oversized stream is refused without being
        // read whole.
        if (buffer.Length > MaxPackageBytes)
        {
            throw new PluginValidationException(new[] { $"package exceeds the {MaxPackageBytes / 1024 / 1024} MB size limit" });
        }

        var content = buffer.ToArray();
        // Hash of the whole package as lowercase hex, kept apart from the digest computed at the
        // end.
        var sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

        ZipArchive archive;
        try
        {
            // The archive reads from its own stream over content, so content stays the exact bytes
            // hashed above.
            archive = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            throw new PluginValidationException(new[] { $"not a valid .bpplugin (zip) file: {ex.Message}" });
        }

        using (archive)
        {
            var errors = new List<string>();
            // Keys are normalized paths compared ignoring case; if two entries normalize to the
            // same key, the later one replaces the earlier.
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                string? normalized;
                try
                {
                    normalized = NormalizeEntryPath(entry.FullName);
                }
                catch (PluginValidationException ex)
                {
                    errors.AddRange(ex.Errors);
                    // Bad paths are collected across all entries so that one exception names every
                    // offending entry.
                    continue;
                }

                // Directory entries normalize to an empty string and are left out of the index.
                if (normalized.Length > 0)
                {
                    entries[normalized] = entry;
                }
            }

            if (errors.Count > 0)
            {
                throw new PluginValidationException(errors); // kaputte Einträge: Pfade brauchen wir ohnehin für den Rest
            }

            if (!entries.TryGetValue("plugin.json", out var manifestEntry))
            {
                throw new PluginValidationException(new[] { "package is missing plugin.json at its root" });
            }

            // Die Signatur braucht lediglich als Metadatei Beachtung.
            PluginSignatureInfo? embeddedSignature = null;
            if (entries.TryGetValue(PluginPackageCrypto.SignatureEntryName, out var signatureEntry))
            {
                // A malformed signature.json throws at once instead of joining the error list.
                embeddedSignature = PluginPackageCrypto.ParseSignatureJson(ReadEntryText(signatureEntry));
            }

            var manifest = PluginManifest.Parse(ReadEntryText(manifestEntry));
            errors.AddRange(PluginManifestValidator.Validate(manifest));

            // Backslashes in manifest paths are turned into slashes to match the normalized keys.
            var entryPath = manifest.Entry.Replace('\\', '/');
            if (!string.IsNullOrWhiteSpace(manifest.Entry) && !entries.ContainsKey(entryPath))
            {
                errors.Add($"entry file '{manifest.Entry}' is not present in the package");
            }

            // Jede deklarierte interaktive Oberfläche (Display/Admin) muss ihre Eintragsdatei im Paket mitbringen.
            if (manifest.Interactive is { } interactive)
            {
                // Displays and admins are walked together, each tagged with its kind for the
                // message; surfaces without an entry are skipped.
                foreach (var (surface, kind) in interactive.Displays.Select(s => (s, "display"))
                    .Concat(interactive.Admins.Select(s => (s, "admin"))))
                {
                    if (string.IsNullOrWhiteSpace(surface.Entry))
                    {
                        continue;
                    }

                    var entryRel = surface.Entry.Replace('\\', '/');
                    if (!entries.ContainsKey(entryRel))
                    {
                        errors.Add($"interactive {kind} '{surface.Id}' entry '{surface.Entry}' " +
                                   "is not present in the package");
                    }
                }
            }

            // Lua-Dateien: statische Syntaxprüfung
            foreach (var (path, entry) in entries.Where(e =>
                         e.Key.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)))
            {
                var luaText = ReadEntryText(entry);
                // Validate returns null when the script parses; otherwise its message is prefixed
                // with the entry path.
                var syntaxError = _luaHost.Value.Validate(luaText);
                if (syntaxError is not null)
                {
                    errors.Add($"{path}: {syntaxError}");
                }
            }

            if (errors.Count > 0)
            {
                throw new PluginValidationException(errors);
            }

            // Reached only when no error was collected; the digest is computed over the same bytes
            // that were hashed.
            var digest = PluginPackageCrypto.ComputeDigest(content);
            return new PluginPackage(manifest, content, sha256, digest, embeddedSignature);
        }
    }

    /// <summary>Normalisiert einen Archiv-Eintragspfad (<c>/</c> als Trenner) und weist Traversal sowie absolute Pfade ab.</summary>
    internal static string NormalizeEntryPath(string entryFullName)
    {
        // Backslashes count as separators, so a Windows-style path is checked the same way as a
        // ZIP-style one.
        var normalized = entryFullName.Replace('\\', '/');
        if (normalized.EndsWith('/'))
        {
            return ""; // reines Verzeichnis: nichts entpacken von Belang
        }

        // Any colon is refused, which also covers drive-letter paths such as C:x.
        if (normalized.StartsWith('/') || normalized.Contains(':') || Path.IsPathRooted(normalized))
        {
            throw new PluginValidationException(new[] { $"package entry '{entryFullName}' uses an absolute path" });
        }

        if (normalized.Split('/').Any(s => s == ".." || s == "." || string.IsNullOrWhiteSpace(s)))
        {
            throw new PluginValidationException(new[] { $"package entry '{entryFullName}' contains an invalid path segment" });
        }

        return normalized;
    }

    private static string ReadEntryText(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var limited = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            limited.Write(chunk, 0, read);
            // Decompressed size is capped at the package limit and checked after each chunk, so a
            // small entry that inflates hugely is stopped instead of filling memory.
            if (limited.Length > MaxPackageBytes)
            {
                throw new PluginValidationException(new[] { $"package entry '{entry.FullName}' exceeds the {MaxPackageBytes / 1024 / 1024} MB size limit" });
            }
        }

        limited.Position = 0;
        // StreamReader defaults to UTF-8 and honours a byte order mark.
        using var reader = new StreamReader(limited);
        return reader.ReadToEnd();
    }
}

/// <summary>Ein geprüftes, in Bytes vorliegendes Paket. <see cref="ExtractTo(string)"/> entpackt es in ein Verzeichnis.</summary>
public sealed class PluginPackage
{
    internal PluginPackage(PluginManifest manifest, byte[] content, string sha256, byte[] digest,
        PluginSignatureInfo? embeddedSignature)
    {
        Manifest = manifest;
        Content = content;
        Sha256 = sha256;
        Digest = digest;
        EmbeddedSignature = embeddedSignature;
    }

    public PluginManifest Manifest { get; }
    public string Sha256 { get; }
    public byte[] Digest { get; }
    public PluginSignatureInfo? EmbeddedSignature { get; }
    internal byte[] Content { get; }

    /// <summary>Entpackt die geprüften Paketeinträge in <paramref name="targetDirectory"/> (gedeckelt auf Traversal).</summary>
    public void ExtractTo(string targetDirectory)
    {
        // The trailing separator is removed so that the prefix check below can append exactly one.
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory));
        Directory.CreateDirectory(rootFull);

        using var archive = new ZipArchive(new MemoryStream(Content), ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            // The archive is read anew here, so each path is normalized again rather than relying
            // on the reader's index.
            var normalized = PluginPackageReader.NormalizeEntryPath(entry.FullName);
            if (normalized.Length == 0)
            {
                continue; // Verzeichnisse
            }

            var dest = Path.GetFullPath(Path.Combine(rootFull, normalized));
            // Requiring the root plus a separator stops a sibling directory such as abc-evil from
            // passing as a child of abc.
            if (!dest.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new PluginValidationException(new[] { $"package entry '{entry.FullName}' escapes the target directory" });
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Existing files are overwritten, so extracting into a used directory replaces
            // same-named files but leaves other files in place.
            entry.ExtractToFile(dest, overwrite: true);
        }
    }
}
