/*
 * Hashes a keypad PIN with a random salt using SHA-256 for storage in a string property
 * dictionary, and checks a typed PIN against the stored hash with a fixed-time comparison.
 * SurfacePinPad maps each key index of a cols×rows device grid to a keypad key: a centred 3×4 pad,
 * or, on small grids, two pages of five digits plus a page toggle. It holds the typed buffer, a
 * Flash result and the current page, which KeyAt and RenderKey read when drawing each key image.
 */
using System.Security.Cryptography;
using System.Text;
using SixLabors.ImageSharp.PixelFormats;

namespace TelreLia.Io.Surfaces;

/// <summary>
/// PIN policy shared by surface lock screens.
/// </summary>
public static class SurfacePin
{
    public const string EnabledKey = "pinLockEnabled";
    public const string HashKey = "pinHash";
    public const string SaltKey = "pinSalt";
    public const string LengthKey = "pinLength";
    public const string TimeoutKey = "lockTimeoutMinutes";
    public const string PlainKey = "pinCode";

    /// <summary>
    /// Sixteen random bytes become 32 uppercase hex characters.
    /// </summary>
    public static string CreateSalt() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Salt and PIN are joined as "salt:pin" before hashing, and the digest is returned as
    /// uppercase hex.
    /// </summary>
    public static string Hash(string pin, string salt) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{salt}:{pin}")));

    /// <summary>
    /// The stored hash is uppercased to match the uppercase output of Hash, so lowercase stored hex
    /// still verifies. Inputs of different lengths compare as false.
    /// </summary>
    public static bool Verify(string pin, string salt, string expectedHash) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Hash(pin, salt)),
            Encoding.UTF8.GetBytes(expectedHash.ToUpperInvariant()));

    public static bool IsValidPin(string pin)
    {
        int len = pin.Length;
        // Only ASCII digits 0-9 count, so "12a4" fails and "123456789" is too long.
        return len is >= 4 and <= 8 && pin.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Remove plaintext <c>pinCode</c> and store only hash/salt for persistence.
    /// Returns an error message when the stored code is invalid, otherwise null.
    /// </summary>
    public static string? HashPlainPinInPlace(Dictionary<string, string?> properties)
    {
        // With no pinCode entry the dictionary is left untouched.
        if (!properties.TryGetValue(PlainKey, out var plain))
            return null;

        // The plaintext is removed before validation, so it is gone even when an error is
        // returned. An empty code keeps any existing hash and salt.
        properties.Remove(PlainKey);

        if (string.IsNullOrEmpty(plain))
            return null;

        if (!IsValidPin(plain))
            return "PIN must be 4-8 digits";

        // A fresh salt per call means the same PIN stores a different hash each time.
        var salt = CreateSalt();
        properties[SaltKey] = salt;
        properties[HashKey] = Hash(plain, salt);
        properties[LengthKey] = plain.Length.ToString();
        return null;
    }
}

/// <summary>
/// Virtual keypad state/layout for Stream Deck lock. Real-panel layout is centered
/// inside the device action grid; smaller panels use two pages of five keys.
/// </summary>
public sealed class SurfacePinPad
{
    private readonly int _cols;
    private readonly int _rows;
    private readonly bool _paged;
    private int _page;

    public string Buffer { get; private set; } = "";
    public string? Flash { get; set; }

    public SurfacePinPad(int cols, int rows)
    {
        _cols = Math.Max(1, cols);
        _rows = Math.Max(1, rows);
        // Grids too small for a 3×4 pad are paged; for example 5×3 is paged because it has only 3
        // rows.
        _paged = _cols < 3 || _rows < 4;
    }

    public void Append(char digit) => Buffer += digit;

    public void Clear() => Buffer = "";

    public void TogglePage() => _page = _page == 0 ? 1 : 0;

    public void Reset()
    {
        Buffer = "";
        Flash = null;
        _page = 0;
    }

    public readonly record struct PadKey(PadKeyKind Kind, char Digit = '\0');

    public enum PadKeyKind
    {
        None,
        Digit,
        Clear,
        Status,
        PageToggle,
    }

    public PadKey KeyAt(int keyIndex)
    {
        // Key indices run row by row across the grid.
        int row = keyIndex / _cols;
        int col = keyIndex % _cols;
        if (!_paged)
        {
            // This centres the pad. On an 8×4 grid startCol is 2, so key 10 (row 1, col 2) gives
            // localR 1, localC 0, which is '4'.
            int startCol = Math.Max(0, (_cols - 3) / 2);
            int startRow = Math.Max(0, (_rows - 4) / 2);
            int localR = row - startRow;
            int localC = col - startCol;
            if (localR is < 0 or > 3 || localC is < 0 or > 2)
                return new(PadKeyKind.None);

            if (localR < 3)
                return new(PadKeyKind.Digit, (char)('1' + localR * 3 + localC));

            return localC switch
            {
                0 => new(PadKeyKind.Clear),
                1 => new(PadKeyKind.Digit, '0'),
                _ => new(PadKeyKind.Status),
            };
        }

        // The toggle check runs before the digit range, so on grids of five or fewer keys the last
        // key becomes the toggle instead of a digit.
        int lastKey = _cols * _rows - 1;
        if (keyIndex == lastKey)
            return new(PadKeyKind.PageToggle);

        if (keyIndex < 5)
        {
            // Page 0 maps keys 0-4 to '1'-'5'. Page 1 maps keys 0-3 to '6'-'9' and key 4 to '0';
            // for example, key 2 on page 1 gives '8'.
            char digit = _page == 0
                ? (char)('1' + keyIndex)
                : keyIndex == 4 ? '0' : (char)('6' + keyIndex);
            return new(PadKeyKind.Digit, digit);
        }

        return new(PadKeyKind.None);
    }

    public SixLabors.ImageSharp.Image<Rgba32> RenderKey(int keyIndex, int width, int height)
    {
        // Flash values "ok" and "fail" tint every key; any other value uses the default
        // background.
        var background = Flash switch
        {
            "ok" => new Rgba32(22, 101, 52),
            "fail" => new Rgba32(127, 29, 29),
            _ => new Rgba32(17, 21, 28),
        };
        var foreground = new Rgba32(234, 241, 244);
        var key = KeyAt(keyIndex);
        return key.Kind switch
        {
            PadKeyKind.Digit => SurfaceKeyRenderer.Render(background, foreground, key.Digit.ToString(), width, height),
            PadKeyKind.Clear => SurfaceKeyRenderer.Render(
                background, new Rgba32(248, 113, 113), "C", width, height),
            PadKeyKind.Status => SurfaceKeyRenderer.Render(
                background, new Rgba32(147, 166, 184), StatusText(), width, height),
            PadKeyKind.PageToggle => SurfaceKeyRenderer.Render(
                background, new Rgba32(147, 166, 184), $"{StatusText()}\n{(_page == 0 ? "6-0" : "1-5")}", width, height),
            _ => new SixLabors.ImageSharp.Image<Rgba32>(width, height, background),
        };
    }

    /// <summary>
    /// At most 8 dots are shown, matching the maximum PIN length, although Append does not cap
    /// Buffer.
    /// </summary>
    private string StatusText() => Buffer.Length == 0 ? "PIN" : new string('•', Math.Min(Buffer.Length, 8));
}
