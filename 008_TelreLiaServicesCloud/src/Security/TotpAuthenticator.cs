using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// RFC 6238 TOTP (HMAC-SHA1, 6 digits, 30s step) plus Base32 encode/decode for the
/// authenticator secret.
///
/// Step counter = floor((unixSeconds - T0) / 30), T0 = 0, matching every mainstream
/// authenticator app (Google Authenticator, Authy, 1Password, etc.).
/// </summary>
public static class TotpAuthenticator
{
    public const int Digits = 6;
    public const int StepSeconds = 30;
    public const string Issuer = "DaldeTec";
    public const int DefaultWindow = 1;
    /// <summary>
    /// 20 random bytes (160 bits) encode to exactly 32 Base32 characters, since 160 is a multiple
    /// of 5, so no partial group is ever emitted.
    /// </summary>
    public static string GenerateSecret() => Base32Encode(RandomNumberGenerator.GetBytes(20));

    public static string GenerateCode(string secret, DateTimeOffset? now = null)
    {
        return GenerateCode(secret, now ?? DateTimeOffset.UtcNow, out _);
    }

    public static string GenerateCode(string secret, DateTimeOffset now, out long timeStep)
    {
        var key = Base32Decode(secret);
        // Integer division floors the step for non-negative times: 59s is step 1, 60s is step 2.
        timeStep = now.ToUnixTimeSeconds() / StepSeconds;
        return Compute(key, timeStep);
    }

    /// <summary>
    /// Constant-time check that <paramref name="code"/> is the TOTP for
    /// <paramref name="secret"/> at <paramref name="now"/>, allowing ±<paramref name="window"/>
    /// steps of clock skew (default ±1 = 30s either side, the RFC 6238 recommendation).
    /// </summary>
    public static bool Verify(string secret, string? code, DateTimeOffset? now = null, int window = DefaultWindow)
    {
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        // Spaces or dashes a user types, as in "123 456", are dropped before the length check.
        var normalized = NormalizeCode(code);
        if (normalized.Length != Digits || !normalized.All(char.IsAsciiDigit))
        {
            return false;
        }

        // An undecodable secret gives an empty key, and the check then fails instead of hashing
        // with no key.
        var key = Base32Decode(secret);
        if (key.Length == 0)
        {
            return false;
        }

        var step = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / StepSeconds;
        var candidate = Encoding.ASCII.GetBytes(normalized);
        // With window 1 this tries steps now-1, now and now+1, so a code stays accepted for up to
        // 90 seconds.
        for (var offset = -window; offset <= window; offset++)
        {
            var expected = Encoding.ASCII.GetBytes(Compute(key, step + offset));
            if (CryptographicOperations.FixedTimeEquals(candidate, expected))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The standard `otpauth://` provisioning URI authenticator apps consume (rendered
    /// as a QR on the settings screen so the user can scan it). The label is the
    /// account identity (<c>DaldeTec:user@example.com</c>)
    /// and <c>issuer</c> names the service — both URI-escaped so emails containing
    /// '@' / '.' are safe.
    /// </summary>
    public static string BuildOtpAuthUrl(string email, string secret) =>
        "otpauth://totp/" + Uri.EscapeDataString($"{Issuer}:{email.Trim()}") +
        "?secret=" + Uri.EscapeDataString(secret) +
        "&issuer=" + Uri.EscapeDataString(Issuer) +
        "&digits=" + Digits.ToString(CultureInfo.InvariantCulture) +
        "&period=" + StepSeconds.ToString(CultureInfo.InvariantCulture) +
        "&algorithm=SHA1";

    public static string NormalizeCode(string code) => new string(code.Where(char.IsAsciiDigit).ToArray());

    private static string Compute(byte[] key, long timeStep)
    {
        // The counter must be an 8-byte big-endian value, so the lowest byte is written last.
        Span<byte> counter = stackalloc byte[8];
        for (var i = 7; i >= 0; i--)
        {
            counter[i] = (byte)(timeStep & 0xFF);
            timeStep >>= 8;
        }

        var hash = HMACSHA1.HashData(key, counter.ToArray());
        // The low nibble of the last byte picks the offset, 0 to 15, so offset+3 stays inside the
        // 20-byte SHA-1 hash.
        var offset = hash[^1] & 0x0F;
        // The top bit is masked off so the 31-bit value is non-negative before the modulo.
        var truncated = ((hash[offset] & 0x7F) << 24)
            | ((hash[offset + 1] & 0xFF) << 16)
            | ((hash[offset + 2] & 0xFF) << 8)
            | (hash[offset + 3] & 0xFF);
        // The divisor 1,000,000 is 10^Digits; it must change along with Digits.
        var otp = truncated % 1_000_000;
        return otp.ToString("D6", CultureInfo.InvariantCulture);
    }

    // ---- RFC 4648 Base32 (no padding on output; padding tolerated/ignored on input) ----
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Base32Encode(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return "";
        }

        // Output length is the bit count rounded up to 5-bit groups: 20 bytes give (160+4)/5 = 32
        // characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // Any 1 to 4 leftover bits are left-aligned and zero-padded into one last character.
        if (bits > 0)
        {
            sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return sb.ToString();
    }

    public static byte[] Base32Decode(string input)
    {
        // Case, spaces, dashes and '=' padding are ignored, so a secret copied by hand still
        // decodes.
        var cleaned = new string(input.Trim().ToUpperInvariant().Where(c => c != ' ' && c != '-' && c != '=').ToArray());
        if (cleaned.Length == 0)
        {
            return [];
        }

        var buffer = 0;
        var bits = 0;
        var output = new System.Collections.Generic.List<byte>(cleaned.Length * 5 / 8);
        foreach (var c in cleaned)
        {
            var value = c switch
            {
                >= 'A' and <= 'Z' => c - 'A',
                >= '2' and <= '7' => c - '2' + 26,
                _ => -1
            };
            if (value < 0)
            {
                // A single bad character rejects the whole secret rather than decoding part of it.
                return []; // invalid char → fail closed
            }

            buffer = (buffer << 5) | value;
            bits += 5;
            // Each character adds 5 bits, so at most one full byte is ready per step; leftover
            // bits under 8 are dropped as padding.
            if (bits >= 8)
            {
                output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }

        return output.ToArray();
    }
}
