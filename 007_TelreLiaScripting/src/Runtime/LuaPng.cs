using MoonSharp.Interpreter;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// <c>plugin.png_bgcolor(png)</c>: the background colour of a PNG image received as a Lua binary
/// string (for example a button image fetched over <c>plugin.http</c>), as <c>"#rrggbb"</c>.
/// </summary>
internal static class LuaPng
{
    /// <summary>
    /// The callback behind <c>plugin.png_bgcolor</c>. The background is the colour most pixels
    /// share, so text and icons drawn over it do not change the answer. Returns nil when the bytes
    /// are not a decodable PNG or every pixel is fully transparent.
    /// </summary>
    public static DynValue Callback() => DynValue.NewCallback((_, args) =>
    {
        if (args.Count < 1 || args[0].Type != DataType.String)
            throw new ScriptRuntimeException("plugin.png_bgcolor: png must be a binary string");

        var bytes = LuaMarshal.LuaStringToBytes(args[0].String);
        Image<Rgba32> image;
        try
        {
            image = Image.Load<Rgba32>(bytes, new PngDecoder());
        }
        catch (Exception ex) when (ex is ImageFormatException or UnknownImageFormatException or InvalidImageContentException)
        {
            return DynValue.Nil;
        }

        using (image)
        {
            var counts = new Dictionary<int, int>();
            var best = -1;
            var bestCount = 0;
            for (var y = 0; y < image.Height; y++)
            {
                for (var x = 0; x < image.Width; x++)
                {
                    var pixel = image[x, y];
                    if (pixel.A == 0) continue;
                    var rgb = (pixel.R << 16) | (pixel.G << 8) | pixel.B;
                    var count = counts.TryGetValue(rgb, out var n) ? n + 1 : 1;
                    counts[rgb] = count;
                    if (count > bestCount)
                    {
                        bestCount = count;
                        best = rgb;
                    }
                }
            }

            return best < 0 ? DynValue.Nil : DynValue.NewString($"#{best:x6}");
        }
    }, "plugin.png_bgcolor");
}
