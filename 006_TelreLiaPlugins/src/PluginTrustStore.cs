namespace TelreLia.Plugins;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

/// <summary>
/// The node's store of trusted public keys for signed plugin packages — a JSON file managed
/// through the admin API and `evlavel plugin keys …`. A package signed with a key that isn't
/// in the store is rejected.
/// </summary>
public sealed class PluginTrustStore(string filePath, ILogger? logger = null)
{
    public IReadOnlyList<TrustedKey> GetAll()
    {
        lock(_sync)
        {
            // Returns a copy, so callers can enumerate it after the lock is released while Add or
            // Remove change the cached list.
            return [.. EnsureLoaded()];
        }
    }

    public TrustedKey? Get(string keyId)
    {
        lock(_sync)
        {
            return EnsureLoaded().FirstOrDefault(k => string.Equals(k.KeyId, keyId,
                                                                    StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Imports a PEM public key and adds it to the trust store under its derived key id, replacing any entry with that id.</summary>
    public TrustedKey Add(string name, string publicKeyPem)
    {
        // Parsing and id derivation happen before the lock, so a malformed PEM throws without
        // touching the store.
        using var key = PluginPackageCrypto.ImportPublicKeyPem(publicKeyPem);
        var keyId = PluginPackageCrypto.ComputeKeyId(key);
        var trusted = new TrustedKey(keyId, name, publicKeyPem.Trim(), DateTime.UtcNow);
        lock(_sync)
        {
            var keys = EnsureLoaded();
            if(_keys is null)
            {
                throw new InvalidOperationException($"trust store at {filePath} could not be read");
            }
            // Ids compare case-insensitively, so re-adding a key replaces its entry instead of
            // duplicating it; the new entry goes last.
            keys.RemoveAll(k => string.Equals(k.KeyId, keyId, StringComparison.OrdinalIgnoreCase));
            keys.Add(trusted);
            // The whole list is written while the lock is still held, so concurrent changes cannot
            // interleave their file writes.
            Save(keys);
        }
        logger?.LogInformation("Trusted plugin signing key {KeyId} ({Name})", keyId, name);
        return trusted;
    }

    public bool Remove(string keyId)
    {
        lock(_sync)
        {
            var keys = EnsureLoaded();
            var removed = keys.RemoveAll(k => string.Equals(k.KeyId, keyId,
                                                            StringComparison.OrdinalIgnoreCase)) > 0;
            if(removed)
            {
                Save(keys);
            }
            return removed;
        }
    }

    /// <summary>
    /// Verifies <paramref name="signature"/> over <paramref name="digest"/> against the key named
    /// in it (or, when untagged, against every trusted key); returns the key that verified.
    /// Throws when no trusted key matches.
    /// </summary>
    public TrustedKey VerifySignature(byte[] digest, PluginSignatureInfo signature)
    {
        if(signature.KeyId is { } keyId)
        {
            // A tagged signature is checked only against that key, with no fallback to the other
            // trusted keys.
            var key = Get(keyId) ?? throw new PluginValidationException(
                $"package is signed with key '{keyId}' which is not in this node's trust store "
              + "(add it with 'evlavel plugin keys add' or POST /api/v1/plugins/keys)");
            using var pub = PluginPackageCrypto.ImportPublicKeyPem(key.PublicKeyPem);
            if(!PluginPackageCrypto.Verify(digest, signature.Signature, pub))
            {
                throw new PluginValidationException($"package signature does not verify against trusted key '{keyId}' ({key.Name}) "
                                                  + "— the package was modified after signing or signed with a different key");
            }
            return key;
        }
        // For an untagged signature, keys are tried in stored order and the first that verifies
        // wins. An empty store always ends in the throw below.
        foreach(var key in GetAll())
        {
            using var pub = PluginPackageCrypto.ImportPublicKeyPem(key.PublicKeyPem);
            if(PluginPackageCrypto.Verify(digest, signature.Signature, pub))
            {
                return key;
            }
        }
        throw new PluginValidationException("package signature does not verify against any trusted key");
    }

    #region private

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private List<TrustedKey>? _keys;

    /// <summary>
    /// Callers must hold _sync. The file is read once and cached, so later edits to it by anything
    /// else are not seen. A missing file means an empty store.
    /// </summary>
    private List<TrustedKey> EnsureLoaded()
    {
        if(_keys is not null)
        {
            return _keys;
        }
        if(!File.Exists(filePath))
        {
            return _keys = [];
        }
        try
        {
            var file = JsonSerializer.Deserialize<TrustFile>(File.ReadAllText(filePath), JsonOpts);
            // Entries lacking a key id or PEM are dropped, and a missing name falls back to the
            // key id.
            _keys = file?.Keys.Where(k => !string.IsNullOrWhiteSpace(k.KeyId)
                                       && !string.IsNullOrWhiteSpace(k.PublicKeyPem))
                              .Select(k => new TrustedKey(k.KeyId!, k.Name ?? k.KeyId!, k.PublicKeyPem!, k.AddedAt))
                              .ToList()
                 ?? [];
        }
        catch(Exception ex)
        {
            // An unreadable file loads as empty without being cached, so the next call reads it
            // again, and Add refuses to write over it.
            logger?.LogWarning("Unreadable trust store at {Path}: {Error}", filePath, ex.Message);
            return [];
        }
        return _keys;
    }

    private void Save(List<TrustedKey> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var file = new TrustFile
        {
            Keys = [.. keys.Select(k => new TrustFileKey
                {
                    KeyId        = k.KeyId,
                    Name         = k.Name,
                    PublicKeyPem = k.PublicKeyPem,
                    AddedAt      = k.AddedAt
                })]
        };
        File.WriteAllText(filePath, JsonSerializer.Serialize(file, JsonOpts));
    }

    private sealed class TrustFile
    {
        public List<TrustFileKey> Keys { get; set; } = [];
    }

    private sealed class TrustFileKey
    {
        public string?   KeyId        { get; set; }
        public string?   Name         { get; set; }
        public string?   PublicKeyPem { get; set; }
        public DateTime  AddedAt      { get; set; }
    }

    /// <summary>Guards <see cref="_keys"/>.</summary>
    private readonly object _sync = new();

    #endregion
}
