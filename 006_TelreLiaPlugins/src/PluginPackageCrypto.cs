/*
 * Signs and checks plugin packages with ES256 keys. SignPackage asks CreateSignature for a Base64
 * r||s signature over the digest of the given bytes. It then rewrites the ZIP in memory so that
 * the archive carries that signature as signature.json. On the reading side, ParseSignatureJson
 * pulls keyId, algorithm and signature back out, and Verify tests them against a public key. Keys
 * come from GenerateKeyPair or the PEM importers, and both signing and import refuse keys whose
 * size is not 256 bits.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelreLia.Plugins;

/// <summary>
/// Die Signaturen der <c>.bpplugin</c>-Pakete: ES256 (ECDSA über der NIST-P-256-Kurve).
/// </summary>
public static partial class PluginPackageCrypto
{
    public const string SignatureEntryName = "signature.json";

    /// <summary>
    /// Shared by writing and reading signature.json: names are written in camelCase and matched
    /// case-insensitively on input, so KeyId or keyid both bind to SignatureDoc.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    // ------------------------------ Signieren / Prüfen ------------------------------

    /// <summary>Liefert die signierte Paketfassung: dieselben Bytes plus eine <c>signature.json</c>-Signatur.</summary>
    public static byte[] SignPackage(byte[] packageBytes, ECDsa privateKey)
    {
        // The signature is taken over the bytes as passed in, before the archive below is changed.
        var signature = CreateSignature(packageBytes, privateKey);
        using var ms = new MemoryStream();
        ms.Write(packageBytes, 0, packageBytes.Length);

        // leaveOpen keeps the stream usable after the archive is disposed; disposing it writes the
        // updated ZIP structure, so ToArray has to come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
        {
            // Any existing signature.json is removed first so the archive never holds two entries
            // of that name.
            zip.GetEntry(SignatureEntryName)?.Delete();
            var entry = zip.CreateEntry(SignatureEntryName);
            using var writer = new StreamWriter(entry.Open());
            writer.Write(JsonSerializer.Serialize(new { keyId = signature.KeyId, algorithm = signature.Algorithm,
                signature = signature.Signature }, JsonOpts));
        }

        return ms.ToArray();
    }

    /// <summary>Erzeugt eine Signatur (Base64-Rohsignatur r||s) zum Digest des gegebenen Pakets.</summary>
    public static PluginSignatureInfo CreateSignature(byte[] packageBytes, ECDsa privateKey)
    {
        // Anything but a 256-bit key is refused before hashing, so the ES256 label is never
        // attached to a signature from another key size.
        RequireP256(privateKey);
        var digest = ComputeDigest(packageBytes);
        // SignHash returns the IEEE P1363 form r||s, 64 bytes for P-256, which is the form Verify
        // passes back to VerifyHash.
        var sig = privateKey.SignHash(digest);
        return new PluginSignatureInfo(ComputeKeyId(privateKey), "ES256",
            Convert.ToBase64String(sig));
    }

    /// <summary>Prüft eine Signatur gegen einen Hash (<paramref name="digest"/>) mit dem gleichen öff. Schlüssel.</summary>
    public static bool Verify(byte[] digest, string signatureBase64, ECDsa publicKey)
    {
        byte[] sig;
        // Malformed Base64 and a verification that throws both yield false, so callers only branch
        // on the result.
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }

        try { return publicKey.VerifyHash(digest, sig); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Liefert den <c>keyId</c> für den Schlüssel: die vorderen 8 Bytes des <c>SHA-256</c> der DER-codierten <b>öff. SPKI</b> als Hex.</summary>
    public static string ComputeKeyId(ECDsa key)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        var hash = SHA256.HashData(spki);
        // Eight bytes give a 16-character lowercase hex id; it depends only on the public part, so
        // a private key and its public PEM give the same keyId.
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    /// <summary>Liefert ein neues, frisches P-256-Schlüsselpaar.</summary>
    public static (string privatePem, string publicPem, string keyId) GenerateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem(), ComputeKeyId(key));
    }

    // ------------------------------ PEM-Import ------------------------------

    /// <summary>Importiert einen öffentlichen (oder privaten) PEM-kodierten Schlüssel und prüft, dass es sich um einen 256-Bit-Schlüssel handelt.</summary>
    public static ECDsa ImportPublicKeyPem(string pem)
    {
        var key = ECDsa.Create();
        try
        {
            // ImportFromPem also accepts a private key PEM, which is why ImportPrivateKeyPem can
            // reuse this method.
            key.ImportFromPem(pem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            key.Dispose();
            throw new ArgumentException($"not a valid ECDSA public key PEM: {ex.Message}", nameof(pem));
        }

        if (key.KeySize != 256)
        {
            // The size is read before disposing so the message can still report it; a rejected key
            // is disposed before throwing.
            var size = key.KeySize;
            key.Dispose();
            throw new ArgumentException($"expected a P-256 key, got a {size}-bit key", nameof(pem));
        }

        return key;
    }

    /// <summary>Importiert einen privaten PEM-Schlüssel für die Signatur und prüft auf P-256, das Format ist auch der öffentliche.</summary>
    public static ECDsa ImportPrivateKeyPem(string pem) => ImportPublicKeyPem(pem);

    // ------------------------------ Parsen ------------------------------

    public static PluginSignatureInfo ParseSignatureJson(string json)
    {
        SignatureDoc? doc;
        // Bad JSON becomes a PluginValidationException so it is reported like any other package
        // error.
        try { doc = JsonSerializer.Deserialize<SignatureDoc>(json, JsonOpts); }
        catch (JsonException ex)
        {
            throw new PluginValidationException(new[] { $"signature.json is not valid JSON: {ex.Message}" });
        }

        if (doc is null || string.IsNullOrWhiteSpace(doc.Signature))
        {
            throw new PluginValidationException(new[] { "signature.json is missing the 'signature' field" });
        }

        // A missing algorithm compares unequal and is rejected; accepted values are stored as
        // ES256 whatever their casing.
        if (!string.Equals(doc.Algorithm, "ES256", StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginValidationException(new[] { $"signature.json algorithm '{doc.Algorithm}' is not supported (expected ES256)" });
        }

        // A blank keyId becomes null rather than an empty string.
        var keyId = string.IsNullOrWhiteSpace(doc.KeyId) ? null : doc.KeyId;
        return new PluginSignatureInfo(keyId, "ES256", doc.Signature);
    }

    // ------------------------------ intern ------------------------------

    private static void RequireP256(ECDsa key)
    {
        if (key.KeySize != 256)
        {
            throw new ArgumentException($"expected a P-256 key, got a {key.KeySize}-bit key");
        }
    }

    /// <summary>
    /// Every field is nullable so that absent properties are caught by the checks above instead of
    /// failing deserialization.
    /// </summary>
    private sealed class SignatureDoc
    {
        public string? KeyId { get; set; }
        public string? Algorithm { get; set; }
        public string? Signature { get; set; }
    }
}
