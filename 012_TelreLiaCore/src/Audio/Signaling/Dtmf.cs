namespace TelreLia.Core.Audio.Signaling;

/// <summary>
/// The DTMF keypad: four row and four column frequencies, one of each per symbol.
/// </summary>
public static class Dtmf
{
    /// <summary>Row (low group) frequencies in Hz.</summary>
    public static readonly double[] RowFrequencies = { 697, 770, 852, 941 };

    /// <summary>Column (high group) frequencies in Hz.</summary>
    public static readonly double[] ColFrequencies = { 1209, 1336, 1477, 1633 };

    /// <summary>Symbols by [row, column].</summary>
    private static readonly char[,] Keypad =
    {
        { '1', '2', '3', 'A' },
        { '4', '5', '6', 'B' },
        { '7', '8', '9', 'C' },
        { '*', '0', '#', 'D' },
    };

    /// <summary>The symbol at a row and column of the keypad.</summary>
    public static char SymbolAt(int row, int column) => Keypad[row, column];

    /// <summary>
    /// The row and column frequencies of a symbol (0-9, A-D in either case, * and #); false for any other character.
    /// </summary>
    public static bool TryGetFrequencies(char symbol, out double rowFrequency, out double columnFrequency)
    {
        var upper = char.ToUpperInvariant(symbol);
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                if (Keypad[row, column] == upper)
                {
                    rowFrequency = RowFrequencies[row];
                    columnFrequency = ColFrequencies[column];
                    return true;
                }
            }
        }
        rowFrequency = 0;
        columnFrequency = 0;
        return false;
    }
}
