/*
 * Seals secret strings with AES-GCM under a 32-byte master key and keeps them in a JSON map from
 * id to base64 blob, giving callers back a prefixed reference instead of the value. Store, Resolve
 * and Delete each take the one lock, load the entry map and the key from the data directory on
 * first use, and cache both. Each change rewrites the whole map file. Reload swaps the paths and
 * clears both caches, so the next call reads from the new directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelreLia.Core.Secrets;

namespace TelreLia.Io;

/// <summary>
/// Local, file-backed <see cref="ISecretStore"/>. Plaintext values are sealed with AES-256-GCM under a random master
/// key that is generated on first use and kept in its own file in the data directory (readable by the owning user only
/// on Unix; on Windows the file is left to the default ACLs of the data folder). It protects against casual disclosure
/// of the config file — it is no substitute for an operator moving the data directory onto encrypted storage.
/// Callers keep only the returned <c>"secret:"</c> reference, never the value.
/// </summary>
public sealed class AesSecretStore : ISecretStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly object _lock = new();
    private string _keyPath;
    private string _storePath;
    /// <summary>
    /// Both caches start null, meaning not yet loaded, and are filled by GetMasterKey and
    /// LoadEntries; Reload sets them back to null.
    /// </summary>
    private byte[]? _masterKey;
    private Dictionary<string, string>? _entries;   // secret id -> base64(nonce ‖ tag ‖ ciphertext)

    /// <summary>
    /// Only the directory is created and paths set here; no file is read or written until the first
    /// Store, Resolve or Delete.
    /// </summary>
    public AesSecretStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _keyPath = Path.Combine(dataDirectory, "master.key");
        _storePath = Path.Combine(dataDirectory, "secrets.json");
    }

    /// <summary>Re-points the store at a new data directory, dropping cached material.</summary>
    public void Reload(string dataDirectory)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(dataDirectory);
            _keyPath = Path.Combine(dataDirectory, "master.key");
            _storePath = Path.Combine(dataDirectory, "secrets.json");
            _masterKey = null;
            _entries = null;
        }
    }

    /// <inheritdoc />
    public string Store(string plaintext, string? existingRef = null)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        lock (_lock)
        {
            var entries = LoadEntries();
            string id;
            // Reusing the id from an existing reference overwrites that entry in place, so a
            // reference the caller already saved keeps working.
            if (SecretRef.IsReference(existingRef))
            {
                id = existingRef![SecretRef.Prefix.Length..];
            }
            else
            {
                // The "N" format gives 32 hex digits with no hyphens, so the id is plain text
                // after the prefix.
                id = Guid.NewGuid().ToString("N");
            }
            // Every call draws a fresh nonce, so storing the same plaintext twice gives different
            // blobs.
            entries[id] = Encrypt(plaintext);
            SaveEntries(entries);
            return SecretRef.Prefix + id;
        }
    }

    /// <inheritdoc />
    public string? Resolve(string? value)
    {
        // Values that are not references come back unchanged, so plain settings and references go
        // through the same call.
        if (!SecretRef.IsReference(value))
        {
            return value;
        }
        lock (_lock)
        {
            var entries = LoadEntries();
            var id = value![SecretRef.Prefix.Length..];
            // An unknown id, a malformed blob or a key that does not match all give null rather
            // than an exception.
            return entries.TryGetValue(id, out var blob) ? Decrypt(blob) : null;
        }
    }

    /// <inheritdoc />
    public void Delete(string? reference)
    {
        if (!SecretRef.IsReference(reference))
        {
            return;
        }
        lock (_lock)
        {
            var entries = LoadEntries();
            // The file is rewritten only when an entry was actually removed.
            if (entries.Remove(reference![SecretRef.Prefix.Length..]))
            {
                SaveEntries(entries);
            }
        }
    }

    private string Encrypt(string plaintext)
    {
        var key = GetMasterKey();
        // AesGcm's largest sizes are a 12-byte nonce and a 16-byte tag. For example, "abc" becomes
        // 12 + 16 + 3 = 31 bytes, which is 44 base64 characters.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var data = Encoding.UTF8.GetBytes(plaintext);
        var cipher = new byte[data.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, data, cipher, tag);

        var blob = new byte[nonce.Length + tag.Length + cipher.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, nonce.Length);
        cipher.CopyTo(blob, nonce.Length + tag.Length);
        return Convert.ToBase64String(blob);
    }

    private string? Decrypt(string base64Blob)
    {
        try
        {
            var key = GetMasterKey();
            var blob = Convert.FromBase64String(base64Blob);
            var nonceSize = AesGcm.NonceByteSizes.MaxSize;
            var tagSize = AesGcm.TagByteSizes.MaxSize;
            // A blob under 28 bytes cannot hold a nonce and a tag. An empty plaintext gives
            // exactly 28 bytes and decrypts to an empty string.
            if (blob.Length < nonceSize + tagSize)
            {
                return null;
            }
            var nonce = blob.AsSpan(0, nonceSize);
            var tag = blob.AsSpan(nonceSize, tagSize);
            var cipher = blob.AsSpan(nonceSize + tagSize);
            var data = new byte[cipher.Length];
            using var aes = new AesGcm(key, tagSize);
            aes.Decrypt(nonce, cipher, tag, data);
            return Encoding.UTF8.GetString(data);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every caller runs inside _lock, so the key is created or read at most once until Reload. A
    /// new key is 32 random bytes, which selects AES-256.
    /// </summary>
    private byte[] GetMasterKey()
    {
        if (_masterKey is not null)
        {
            return _masterKey;
        }
        if (File.Exists(_keyPath))
        {
            _masterKey = Convert.FromBase64String(File.ReadAllText(_keyPath).Trim());
            return _masterKey;
        }
        _masterKey = RandomNumberGenerator.GetBytes(32);
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllText(_keyPath, Convert.ToBase64String(_masterKey));
        }
        else
        {
            File.WriteAllText(_keyPath, Convert.ToBase64String(_masterKey));
            // On non-Windows systems the key file is limited to owner read and write.
            File.SetUnixFileMode(_keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return _masterKey;
    }

    private Dictionary<string, string> LoadEntries()
    {
        if (_entries is not null)
        {
            return _entries;
        }
        // A missing file, a blank file or JSON null all give an empty map.
        if (!File.Exists(_storePath))
        {
            _entries = new Dictionary<string, string>();
            return _entries;
        }
        var json = File.ReadAllText(_storePath);
        _entries = string.IsNullOrWhiteSpace(json)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        return _entries;
    }

    private void SaveEntries(Dictionary<string, string> entries)
    {
        // The whole map is serialized and written in one call, replacing the previous file
        // contents.
        File.WriteAllText(_storePath, JsonSerializer.Serialize(entries, JsonOpts));
    }
}
