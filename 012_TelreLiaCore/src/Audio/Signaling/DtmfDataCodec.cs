using System.Text;

namespace TelreLia.Core.Audio.Signaling;

/// <summary>
/// Carries text over DTMF: every UTF-8 byte becomes two symbols, high nibble first, from the
/// sixteen-symbol alphabet "0123456789ABCD*#".
/// </summary>
public static class DtmfDataCodec
{
    private const string Alphabet = "0123456789ABCD*#";

    /// <summary>Encodes text as DTMF symbols, two per UTF-8 byte.</summary>
    public static string TextToSymbols(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var symbols = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            symbols.Append(Alphabet[b >> 4]).Append(Alphabet[b & 0x0F]);
        }
        return symbols.ToString();
    }

    /// <summary>
    /// Decodes symbols written by <see cref="TextToSymbols"/>; false when a symbol is outside the
    /// alphabet or the count is odd.
    /// </summary>
    public static bool TrySymbolsToText(string symbols, out string text)
    {
        text = "";
        if (symbols.Length % 2 != 0) return false;
        var bytes = new byte[symbols.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            var high = Alphabet.IndexOf(char.ToUpperInvariant(symbols[2 * i]));
            var low = Alphabet.IndexOf(char.ToUpperInvariant(symbols[2 * i + 1]));
            if (high < 0 || low < 0) return false;
            bytes[i] = (byte)((high << 4) | low);
        }
        text = Encoding.UTF8.GetString(bytes);
        return true;
    }
}
