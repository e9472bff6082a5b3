/*
 * The tests cover the helper functions a plugin script gets besides events: plugin.bytes pack and
 * unpack, a require that stays inside the package, and plugin.png_bgcolor. Each test writes its
 * Lua into a TempLuaPackage and starts a runtime with recording bindings. It then calls the
 * script's global functions and converts the returned Lua values with LuaMarshal. Failure cases
 * are caught in Lua with pcall, which returns each error message as a string for the C# side to
 * check.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Tests.Scripting;

public class LuaPluginLibraryTests
{
    [Fact]
    public async Task Bytes_PackAndUnpackRoundTripABinaryFrame()
    {
        // The format ">BHI4c3x" means big-endian: one byte, a 16-bit value, a 4-byte unsigned
        // value, a 3-byte fixed string and one pad byte, 11 bytes in all. Unpack reads back only
        // the first 10 bytes and also returns the next 1-based position. "<h" is a signed
        // little-endian 16-bit value, used to round-trip a negative number.
        using var package = new TempLuaPackage("""
            function frame()
              local s = plugin.bytes.pack(">BHI4c3x", 0xAE, 0x1234, 70000, "ab")
              local a, b, c, d, nxt = plugin.bytes.unpack(">BHI4c3", s)
              local le = plugin.bytes.unpack("<h", plugin.bytes.pack("<h", -2))
              return { bytes = s, a = a, b = b, c = c, d = d, nxt = nxt, le = le }
            end
            function errors()
              local _, range = pcall(plugin.bytes.pack, "B", 256)
              local _, short = pcall(plugin.bytes.unpack, ">I4", "ab")
              local _, spec = pcall(plugin.bytes.pack, "z", 1)
              return { range = range, short = short, spec = spec }
            end
            """);
        await using var runtime = await package.StartAsync(new RecordingLuaHostBindings());

        // Both functions return Lua tables, so FromDynValue yields a string-keyed dictionary here.
        var frame = (Dictionary<string, object?>)LuaMarshal.FromDynValue(await runtime.InvokeAsync("frame", []))!;
        var errors = (Dictionary<string, object?>)LuaMarshal.FromDynValue(await runtime.InvokeAsync("errors", []))!;

        // Worked bytes: 0xAE, then 0x1234 as 12 34, then 70000 = 0x00011170 as 00 01 11 70. Next
        // comes "ab" padded to three bytes with a zero, then the x pad byte.
        Assert.Equal(new byte[] { 0xAE, 0x12, 0x34, 0x00, 0x01, 0x11, 0x70, (byte)'a', (byte)'b', 0, 0 },
            LuaMarshal.LuaStringToBytes((string)frame["bytes"]!));
        // nxt is 11 because unpack consumed 10 bytes and positions are 1-based. The c3 field keeps
        // its zero padding as "ab\0". Numbers arrive as doubles, hence the casts.
        Assert.Equal((0xAE, 0x1234, 70000, "ab\0", 11.0, -2.0),
            ((int)(double)frame["a"]!, (int)(double)frame["b"]!, (int)(double)frame["c"]!, frame["d"], frame["nxt"], frame["le"]));
        // These errors come from bad input: B holds 0 to 255, so 256 is out of range. I4 needs 4
        // bytes but "ab" supplies 2, and 'z' is not a known specifier.
        Assert.Contains("out of range", (string)errors["range"]!);
        Assert.Contains("too short", (string)errors["short"]!);
        Assert.Contains("'z'", (string)errors["spec"]!);
    }

    [Fact]
    public async Task Require_LoadsModulesInsideThePackageOnceAndRefusesEscapes()
    {
        // The module is required twice at top level. It bumps the global loads each time its body
        // runs, so loads ending at 1 proves the second require reused the cached module.
        using var package = new TempLuaPackage("""
            local protocol = require("lib.protocol")
            local again = require("lib.protocol")
            function check()
              local _, escape = pcall(require, "lib.evil")
              local _, path = pcall(require, "../secret")
              local _, missing = pcall(require, "lib.none")
              return { same = protocol == again, loads = loads, cmd = protocol.identify(),
                       escape = escape, path = path, missing = missing }
            end
            """);
        package.Write("lib/protocol.lua", "loads = (loads or 0) + 1\nreturn { identify = function() return 'ID?' end }");
        // The target file lives in the temp folder, outside package.Root. It is linked in as
        // lib/evil.lua, so the module path looks inside the package while the real file is not.
        var outside = Path.Combine(Path.GetTempPath(), "telrelia-outside-" + Guid.NewGuid().ToString("N") + ".lua");
        File.WriteAllText(outside, "return 'leaked'");
        File.CreateSymbolicLink(Path.Combine(package.Root, "lib", "evil.lua"), outside);
        try
        {
            await using var runtime = await package.StartAsync(new RecordingLuaHostBindings());

            var result = (Dictionary<string, object?>)LuaMarshal.FromDynValue(await runtime.InvokeAsync("check", []))!;

            Assert.Equal(true, result["same"]);
            Assert.Equal(1.0, result["loads"]);
            Assert.Equal("ID?", result["cmd"]);
            Assert.Contains("symlink escaping the package root", (string)result["escape"]!);
            // "../secret" fails on its name, before any file lookup happens.
            Assert.Contains("invalid module name", (string)result["path"]!);
            Assert.Contains("module 'lib.none' not found", (string)result["missing"]!);
        }
        finally
        {
            // The outside file is not under package.Root, so it is removed here explicitly.
            File.Delete(outside);
        }
    }

    [Fact]
    public async Task PngBgColor_ReturnsTheColourMostPixelsShare()
    {
        // An 8x8 image is filled with #2080ff, then row 0 is painted black. That makes 56 coloured
        // pixels against 8 black, so the majority colour is #2080ff.
        using var image = new Image<Rgba32>(8, 8, new Rgba32(0x20, 0x80, 0xff));
        for (var x = 0; x < 8; x++) image[x, 0] = new Rgba32(0, 0, 0);
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        using var package = new TempLuaPackage("""
            function color(png) return plugin.png_bgcolor(png) end
            function garbage() return plugin.png_bgcolor("not a png") end
            """);
        await using var runtime = await package.StartAsync(new RecordingLuaHostBindings());

        // The PNG bytes are passed as a byte array argument. The result is a lowercase "#rrggbb"
        // string.
        Assert.Equal("#2080ff", (await runtime.InvokeAsync("color", [png.ToArray()])).String);
        // Input that is not a PNG yields nil rather than raising an error.
        Assert.True((await runtime.InvokeAsync("garbage", [])).IsNil());
    }
}
