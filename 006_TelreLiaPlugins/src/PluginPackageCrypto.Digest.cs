using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TelreLia.Plugins;

public static partial class PluginPackageCrypto
{
    /// <summary>
    /// The SHA-256 digest a package signature covers: taken over the package's file entries
    /// (ordinal order of their '/'-separated names), each as its name and the SHA-256 of its
    /// content, with <see cref="SignatureEntryName"/> left out. The zip bytes themselves are not
    /// hashed, so adding the signature entry after signing leaves the digest unchanged.
    /// </summary>
    public static byte[] ComputeDigest(byte[] packageBytes)
    {
        using var archive = new ZipArchive(new MemoryStream(packageBytes), ZipArchiveMode.Read);
        var entries = archive.Entries
            .Select(e => (Name: e.FullName.Replace('\\', '/'), Entry: e))
            .Where(e => !e.Name.EndsWith('/')
                        && !string.Equals(e.Name, SignatureEntryName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Name, StringComparer.Ordinal);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[8];
        foreach (var (name, entry) in entries)
        {
            // Length prefixes keep name/content boundaries unambiguous.
            var nameBytes = Encoding.UTF8.GetBytes(name);
            BinaryPrimitives.WriteInt64LittleEndian(length, nameBytes.Length);
            hash.AppendData(length);
            hash.AppendData(nameBytes);
            using var content = entry.Open();
            hash.AppendData(SHA256.HashData(content));
        }
        return hash.GetHashAndReset();
    }
}
