// Stand-in for the Net.Codecrete.QrCodeGenerator package (not served here): the QrCode members the cloud
// services call. Encoding is handed to QRCoder; the SVG is drawn from its module matrix.
using System.Globalization;
using System.Text;
using QRCoder;

namespace Net.Codecrete.QrCodeGenerator;

/// <summary>A QR code symbol: a square grid of dark and light modules.</summary>
public sealed class QrCode
{
    private readonly bool[,] _modules;

    private QrCode(bool[,] modules)
    {
        _modules = modules;
        Size = modules.GetLength(0);
    }

    /// <summary>Width and height of the symbol in modules, without any border.</summary>
    private int Size { get; }

    /// <summary>Encodes <paramref name="text"/> (UTF-8 where needed) at the given error correction level.</summary>
    public static QrCode EncodeText(string text, Ecc ecl)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(ecl);
        using var data = QRCodeGenerator.GenerateQrCode(text, ecl.Level);
        // QRCoder's matrix carries a 4-module quiet zone on every side; keep only the symbol.
        var matrix = data.ModuleMatrix;
        var size = 17 + 4 * data.Version;
        var quiet = (matrix.Count - size) / 2;
        var modules = new bool[size, size];
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
            modules[y, x] = matrix[y + quiet][x + quiet];
        return new QrCode(modules);
    }

    /// <summary>
    /// An SVG document of the symbol with <paramref name="border"/> light modules on each side, one user unit
    /// per module: a white background and one black path of unit squares.
    /// </summary>
    public string ToSvgString(int border)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(border);
        var dim = (Size + border * 2).ToString(CultureInfo.InvariantCulture);
        var path = new StringBuilder();
        for (var y = 0; y < Size; y++)
        for (var x = 0; x < Size; x++)
        {
            if (!_modules[y, x])
                continue;
            if (path.Length > 0)
                path.Append(' ');
            path.Append('M').Append((x + border).ToString(CultureInfo.InvariantCulture))
                .Append(',').Append((y + border).ToString(CultureInfo.InvariantCulture)).Append("h1v1h-1z");
        }

        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
               + $"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" viewBox=\"0 0 {dim} {dim}\" stroke=\"none\">\n"
               + "\t<rect width=\"100%\" height=\"100%\" fill=\"#FFFFFF\"/>\n"
               + $"\t<path d=\"{path}\" fill=\"#000000\"/>\n"
               + "</svg>\n";
    }

    /// <summary>Error correction level of a QR code.</summary>
    public sealed class Ecc
    {
        /// <summary>Recovers about 15 % of damaged codewords.</summary>
        public static readonly Ecc Medium = new(QRCodeGenerator.ECCLevel.M);

        private Ecc(QRCodeGenerator.ECCLevel level) => Level = level;

        internal QRCodeGenerator.ECCLevel Level { get; }
    }
}
