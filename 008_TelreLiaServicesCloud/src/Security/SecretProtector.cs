/*
 * Encrypts and decrypts stored secrets with AES-GCM, using a key derived by SHA-256 from the
 * configured pepper plus a fixed suffix. Protect draws a fresh nonce for each call and packs
 * nonce, ciphertext and tag into a dotted string. Unprotect splits that string and authenticates
 * while decrypting. TryUnprotect wraps Unprotect and turns format and crypto failures into false.
 */
using System.Security.Cryptography;
using System.Text;
using TelreLia.Services.Cloud.Data;
using Microsoft.Extensions.Options;

namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// AES-GCM envelope for secrets kept at rest. The key is derived from the configured
/// hash pepper; the packed form is <c>v1.{nonce}.{ciphertext}.{tag}</c>, each part
/// base64url without padding.
/// </summary>
public sealed class SecretProtector
{
    /// <summary>
    /// Every Protect call draws a new 12-byte nonce, and the 16-byte tag is the full GCM tag
    /// length.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] _key;

    public SecretProtector(IOptions<CloudSecurityOptions> options)
    {
        var pepper = options.Value.HashPepper ?? "";
        // The 32-byte SHA-256 output gives an AES-256 key. A null pepper is treated as empty.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(pepper + "\0secret-protector-v1"));
    }

    public string Protect(string plaintext)
    {
        // Empty input throws, which is why TryUnprotect treats an empty decrypted result as
        // failure.
        ArgumentException.ThrowIfNullOrEmpty(plaintext);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(_key, TagSize);
        // The ciphertext has the same length as the plaintext. No associated data is used, so
        // Decrypt must also pass null.
        aes.Encrypt(nonce, plain, cipher, tag, null);
        return "v1." + B64(nonce) + "." + B64(cipher) + "." + B64(tag);
    }

    public string Unprotect(string protectedValue)
    {
        var parts = (protectedValue ?? "").Split('.');
        // A null input becomes "", which splits into one part and is rejected here.
        if (parts.Length != 4 || parts[0] != "v1")
        {
            throw new CryptographicException("Invalid protected secret");
        }

        var nonce = B64d(parts[1]);
        var cipher = B64d(parts[2]);
        var tag = B64d(parts[3]);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(_key, TagSize);
        // A wrong key or any altered part makes the tag check fail, and Decrypt throws a
        // CryptographicException subtype.
        aes.Decrypt(nonce, cipher, tag, plain, null);
        return Encoding.UTF8.GetString(plain);
    }

    public bool TryUnprotect(string protectedValue, out string plaintext)
    {
        plaintext = "";
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return false;
        }

        try
        {
            plaintext = Unprotect(protectedValue);
            // A successful decrypt still counts as failure when it yields an empty string.
            return plaintext.Length > 0;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string B64(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] B64d(string packed)
    {
        var normalized = packed.Replace('-', '+').Replace('_', '/');
        // Padding is restored the same way as in the JWT decoder. A remainder of 1 makes
        // FromBase64String throw FormatException.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
