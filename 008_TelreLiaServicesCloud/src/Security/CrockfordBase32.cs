using System.Security.Cryptography;
using System.Text;

namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// Crockford Base32 codes for people to read and type: digits and upper-case letters without I, L, O
/// and U, shown in dash-separated groups of four (e.g. "8ZSZ-3QJP").
/// </summary>
public static class CrockfordBase32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int GroupSize = 4;

    /// <summary>
    /// A random code of <paramref name="length"/> symbols, a dash after every fourth symbol.
    /// </summary>
    public static string GenerateGroupedCode(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        var sb = new StringBuilder(length + length / GroupSize);
        for (var i = 0; i < length; i++)
        {
            if (i > 0 && i % GroupSize == 0)
                sb.Append('-');
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The code as it is hashed and compared: dashes and blanks dropped, upper-cased, and the
    /// look-alikes O read as 0 and I or L read as 1, so "8zsz 3qjp" and "8ZSZ-3QJP" agree.
    /// </summary>
    public static string Normalize(string code)
    {
        var sb = new StringBuilder(code.Length);
        foreach (var c in code)
        {
            if (c == '-' || char.IsWhiteSpace(c))
                continue;
            sb.Append(char.ToUpperInvariant(c) switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                var u => u
            });
        }

        return sb.ToString();
    }
}
