/*
 * Creates and checks salted PBKDF2-SHA256 password hashes that are stored as one dollar-separated
 * string. Hash writes the iteration count, the salt and the key into that string, so Verify can
 * derive the key again with the same parameters.
 */
using System.Security.Cryptography;
using System.Text;

namespace TelreLia.Services.Cloud.Data;

/// <summary>PBKDF2-SHA256 password hashing for local cloud accounts.</summary>
public static class LocalPasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;

    /// <summary>Returns a self-describing "pbkdf2$iters$saltB64$hashB64" string.</summary>
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2") return false;
        // The iteration count is read from the stored string rather than from the constant, so a
        // hash made with any count still verifies.
        if (!int.TryParse(parts[1], out var iters)) return false;
        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iters, HashAlgorithmName.SHA256, expected.Length);
        // The comparison takes the same time wherever the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
