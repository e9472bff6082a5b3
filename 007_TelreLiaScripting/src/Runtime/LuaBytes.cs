using System.Text;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// <c>plugin.bytes</c> — lean byte-manipulation helpers for protocol
/// plugins that speak binary wire formats.
///
/// <para>
/// <b>Why this exists.</b> Writing a binary protocol in pure Lua means
/// <c>string.char</c> on every outgoing byte and <c>string.byte</c>/<c>string.sub</c>
/// on every incoming one. Each of those is a separate call through MoonSharp's
/// wrapping layers (<c>DynValue</c> boxing, intermediate strings and tables).
/// This class moves every per-byte operation into one C#-side call per frame
/// and direction:
/// <code>
/// plugin.bytes.pack(fmt, ...)   -&gt; string    -- e.g. pack("&gt;BBI4", 0xAE, 0, id)
/// plugin.bytes.unpack(fmt, s)   -&gt; values..., next_pos  -- e.g. unpack("&gt;HB", data, 3)
/// </code>
/// One boundary crossing per direction; resulting strings hold one character
/// per byte (0–255), the same raw-byte representation the plugin API uses
/// everywhere else.
/// </para>
///
/// <para>
/// <b>Format language</b> (Lua <c>string.pack</c> subset):
/// </para>
/// <list type="bullet">
///   <item><description><c>&gt;</c> / <c>&lt;</c> — switch to big-endian / little-endian
///         for all subsequent integer fields. Default: little-endian.</description></item>
///   <item><description><c>B</c> — unsigned 8-bit integer (0..255); <c>b</c> — signed 8-bit.</description></item>
///   <item><description><c>H</c> — unsigned 16-bit; <c>h</c> — signed 16-bit. Byte order per the active endianness.</description></item>
///   <item><description><c>I</c> — unsigned 32-bit; <c>i</c> — signed 32-bit. Optional size suffix <c>I1</c>..<c>I4</c>;
///         <c>i</c>/<c>I</c> alone means 4 bytes. Byte order per the active endianness.</description></item>
///   <item><description><c>c&lt;n&gt;</c> — a fixed-size byte array, n bytes, zero-padded on pack.
///         <b>The argument (pack) / result (unpack) is a Lua string of raw bytes (0–255)</b> —
///         exactly the character encoding the rest of a EvlaVel plugin uses for byte data.
///         This matches a C#/C++ <c>byte[]</c>/<c>byte*</c> field
///         without a per-byte Lua loop.</description></item>
///   <item><description><c>x</c> — one zero (pad) byte. Spaces and tabs between specifiers are ignored.</description></item>
/// </list>
/// <para>
/// Errors are raised as <see cref="ScriptRuntimeException"/>, and every message
/// names the offending format character and/or argument index so a malformed
/// frame is diagnosable from the log line alone:
/// </para>
/// <list type="bullet">
///   <item><description>unknown/unsupported specifier (e.g. <c>z</c>, <c>s</c>, <c>l</c>) → error naming it;</description></item>
///   <item><description>pack argument missing, non-numeric, fractional (<c>B</c> given <c>1.5</c>), or out of range
///         (<c>B</c> given <c>256</c> or <c>-1</c>) → error naming the value index;</description></item>
///   <item><description>signed fields are range-checked outright (never silently wrapped):
///         e.g. <c>pack("i","4294967295")</c> (uint32 max) is an <i>error</i>, use <c>I</c> there;</description></item>
///   <item><description><c>c&lt;n&gt;</c> argument not a string, or longer than <c>n</c> bytes → error
///         (never truncated silently — a truncated frame corrupts the protocol invisibly);</description></item>
///   <item><description>unpack with too few remaining bytes for a field → error naming the needed bytes
///         and how many were left.</description></item>
/// </list>
/// </summary>
internal static class LuaBytes
{
    /// <summary>Parsed format element: one atomic specifier with its resolved size/signedness.</summary>
    private readonly record struct Spec(char Kind, int Size, bool Signed, bool BigEndian);

    public static Table Build(Script script)
    {
        var t = new Table(script);
        t["pack"] = DynValue.NewCallback(
            (_, args) =>
            {
                // The format string must come first; anything that is not a string is rejected
                // before parsing.
                var fmt = args.Count > 0 && args[0].Type == DataType.String ? args[0].String : null;
                if (fmt is null)
                {
                    throw new ScriptRuntimeException("plugin.bytes.pack: fmt must be a string");
                }

                // Arguments are passed through whole; Pack starts reading values at index 1.
                return DynValue.NewString(Pack(fmt, args));
            },
            "plugin.bytes.pack"
        );
        t["unpack"] = DynValue.NewCallback(
            (_, args) =>
            {
                var fmt = args.Count > 0 && args[0].Type == DataType.String ? args[0].String : null;
                if (fmt is null)
                {
                    throw new ScriptRuntimeException("plugin.bytes.unpack: fmt must be a string");
                }

                // data is required and must be a Lua string holding one byte per character.
                var data = args.Count > 1 && args[1].Type == DataType.String ? args[1].String : null;
                if (data is null)
                {
                    throw new ScriptRuntimeException("plugin.bytes.unpack: data must be a string");
                }

                // pos is optional and defaults to 1, the first byte. A non-number pos is ignored
                // and also treated as 1.
                var pos = args.Count > 2 && args[2].Type == DataType.Number ? (int)args[2].Number : 1;
                return Unpack(fmt, data, pos);
            },
            "plugin.bytes.unpack"
        );
        return t;
    }

    /// <summary>
    /// Parses a format string into its atomic specifier elements (in order, one
    /// entry per produced/consumed field). Shared by both pack and unpack so the
    /// error messages for an unknown specifier are identical regardless of
    /// direction.
    /// </summary>
    private static List<Spec> ParseFormat(string fmt, string fn)
    {
        var specs = new List<Spec>();
        // Endianness is sticky: each spec records the setting active when it was parsed, so > or <
        // affects only the fields that follow it. The default is little-endian.
        var big = false;
        var i = 0;
        while (i < fmt.Length)
        {
            // The index is advanced here, so the size and count readers below start at the
            // character following the letter.
            var c = fmt[i++];
            switch (c)
            {
                case '>':
                    big = true;

                    break;
                case '<':
                    big = false;

                    break;
                case 'B':
                    specs.Add(new Spec('i', 1, false, big));

                    break;
                case 'b':
                    specs.Add(new Spec('i', 1, true, big));

                    break;
                case 'H':
                    specs.Add(new Spec('i', 2, false, big));

                    break;
                case 'h':
                    specs.Add(new Spec('i', 2, true, big));

                    break;
                case 'I':
                case 'i':
                {
                    var size = 4;
                    if (i < fmt.Length && char.IsAsciiDigit(fmt[i]))
                    {
                        // Only a single digit is read as the size. I0 and I5..I9 fall through to
                        // the range check below.
                        size = fmt[i++] - '0';
                    }

                    if (size is < 1 or > 4)
                    {
                        throw new ScriptRuntimeException(
                            $"{fn}: integer size {size} out of range (I1..I4)"
                        );
                    }

                    // The lowercase letter selects the signed variant of the same width.
                    specs.Add(new Spec('i', size, char.IsLower(c), big));

                    break;
                }
                case 'c':
                {
                    var st = i;
                    while (i < fmt.Length && char.IsAsciiDigit(fmt[i]))
                    {
                        i++;
                    }

                    // A bare c with no digits is an error rather than a zero-length field.
                    if (i == st)
                    {
                        throw new ScriptRuntimeException(fn + ": 'c' needs a byte count, e.g. c4");
                    }

                    var n = int.Parse(fmt[st..i]);
                    specs.Add(new Spec('c', n, false, big));

                    break;
                }
                case 'x':
                    specs.Add(new Spec('x', 1, false, big));

                    break;
                // Whitespace is skipped so that formats can be spaced for readability.
                case ' ':
                case '\t':
                    break;
                default:
                    throw new ScriptRuntimeException(
                        $"{fn}: unsupported format specifier '{c}' "
                            + "(supported: > < B b H h I[1-4] i[1-4] c<n> x)"
                    );
            }
        }

        return specs;
    }

    /// <summary>
    /// plugin.bytes.pack(fmt, ...) -> string. Values bind to the format's
    /// specifiers left-to-right; integers are range-checked, byte arrays
    /// length-checked (never truncated), padding emitted as <c>\0</c>.
    /// </summary>
    private static string Pack(string fmt, CallbackArguments args)
    {
        // Parsing the whole format up front means an unknown specifier fails before any bytes are
        // produced.
        var spec = ParseFormat(fmt, "plugin.bytes.pack");
        var sb = new StringBuilder();
        // Argument 0 is the format string, so values start at index 1. Error messages use ai - 1
        // after NextNumber has already advanced past the value.
        var ai = 1;
        foreach (var e in spec)
        {
            switch (e.Kind)
            {
                case 'i':
                {
                    var d = NextNumber(args, ref ai);
                    // Fractions, NaN and infinities are rejected before the cast to long, so the
                    // range check below only ever sees a whole number.
                    if (d != Math.Floor(d) || double.IsNaN(d) || double.IsInfinity(d))
                    {
                        throw new ScriptRuntimeException(
                            $"plugin.bytes.pack: value #{ai - 1} ({d}) is not an integer"
                        );
                    }

                    var bits = e.Size * 8;
                    long min,
                        max;
                    if (e.Signed)
                    {
                        // Signed range for the field width; for example, 16 bits gives
                        // -32768..32767. The shift is done on long, so 32-bit widths do not
                        // overflow.
                        min = -(1L << (bits - 1));
                        max = (1L << (bits - 1)) - 1;
                    }
                    else
                    {
                        min = 0;
                        // Unsigned range; for example, 4 bytes gives 0..4294967295, which still
                        // fits in a long.
                        max = (1L << bits) - 1;
                    }

                    var li = (long)d;
                    if (li < min || li > max)
                    {
                        throw new ScriptRuntimeException(
                            $"plugin.bytes.pack: value #{ai - 1} ({li}) out of range "
                                + $"for {(e.Signed ? "signed" : "unsigned")} {bits}-bit integer"
                        );
                    }

                    // Keep only the field's low bits so a negative signed value packs as two's
                    // complement. For example, -2 as h becomes 0xFFFE, which is emitted as FE FF
                    // little-endian.
                    var u = (ulong)li & ((1UL << bits) - 1);
                    for (var k = 0; k < e.Size; k++)
                    {
                        // Big-endian writes the most significant byte first. For example, H with
                        // 0x1234 gives shifts 8 then 0, so the bytes are 12 34; little-endian
                        // gives 34 12.
                        var shift = e.BigEndian ? (e.Size - 1 - k) * 8 : k * 8;
                        sb.Append((char)((u >> shift) & 0xFF));
                    }

                    break;
                }
                case 'c':
                {
                    if (ai >= args.Count || args[ai].Type != DataType.String)
                    {
                        throw new ScriptRuntimeException(
                            $"plugin.bytes.pack: value #{ai} must be a string for c{e.Size}"
                        );
                    }

                    var s = args[ai++].String;
                    // Over-long input is refused instead of being truncated; shorter input is
                    // padded below.
                    if (s.Length > e.Size)
                    {
                        throw new ScriptRuntimeException(
                            $"plugin.bytes.pack: string of {s.Length} bytes does not fit c{e.Size}"
                        );
                    }

                    foreach (var ch in s)
                    {
                        // Every character must fit in one byte so that one character maps to one
                        // wire byte. Anything above 255 would otherwise be silently narrowed.
                        if (ch > 255)
                        {
                            throw new ScriptRuntimeException(
                                "plugin.bytes.pack: c-string contains a non-byte character; "
                                    + "build binary strings with string.char(0..255)"
                            );
                        }

                        sb.Append(ch);
                    }

                    // Short strings are zero-filled to exactly n bytes. For example, "AB" in c4
                    // gives 41 42 00 00.
                    for (var k = s.Length; k < e.Size; k++)
                    {
                        sb.Append('\0');
                    }

                    break;
                }
                case 'x':
                    sb.Append('\0');

                    break;
            }
        }

        return sb.ToString();
    }

    private static double NextNumber(CallbackArguments args, ref int argIndex)
    {
        if (argIndex >= args.Count)
        {
            throw new ScriptRuntimeException(
                $"plugin.bytes.pack: missing value #{argIndex} for format"
            );
        }

        // A null result means the argument cannot be converted to a number. This helper handles
        // pack only; unpack never calls it.
        var n = args[argIndex].CastToNumber()
            ?? throw new ScriptRuntimeException(
                $"plugin.bytes.pack: value #{argIndex} must be a number"
            );
        argIndex++;
        return n;
    }

    /// <summary>
    /// plugin.bytes.unpack(fmt, data, pos) -> values..., next_pos. Fields decode
    /// left-to-right from 1-based <paramref name="pos"/> (negative counts from the
    /// end); the returned tuple ends with the 1-based position just past the last
    /// field (the next read position), so a sequential multi-field parse chains
    /// naturally. Too little remaining data raises a descriptive plugin error
    /// naming the needed bytes and the byte position.
    /// </summary>
    private static DynValue Unpack(string fmt, string data, int pos)
    {
        // Both directions parse through the same routine, so errors for a malformed format read
        // the same apart from the function name.
        var spec = ParseFormat(fmt, "plugin.bytes.unpack");
        if (pos < 0)
        {
            // A negative start counts back from the end, Lua-style. With 10 bytes of data, pos -3
            // becomes 8, which covers the last three bytes.
            pos = data.Length + pos + 1;
        }

        if (pos < 1)
        {
            throw new ScriptRuntimeException(
                "plugin.bytes.unpack: initial position out of range"
            );
        }

        // Converts the 1-based Lua position to a 0-based string index.
        var idx = pos - 1;
        var results = new List<DynValue>();
        foreach (var e in spec)
        {
            // The bounds check runs before any field is decoded, and it covers x padding too (size
            // 1). A short frame raises an error rather than yielding partial values.
            if (idx + e.Size > data.Length)
            {
                throw new ScriptRuntimeException(
                    $"plugin.bytes.unpack: data string too short "
                        + $"(needed {e.Size} byte(s) at position {idx + 1}, have {data.Length - idx})"
                );
            }

            switch (e.Kind)
            {
                case 'i':
                {
                    ulong u = 0;
                    for (var k = 0; k < e.Size; k++)
                    {
                        var ch = data[idx + k];
                        // Input characters above 255 are not byte data, so an integer field
                        // refuses them rather than decoding a wrong value.
                        if (ch > 255)
                        {
                            throw new ScriptRuntimeException(
                                "plugin.bytes.unpack: data contains a non-byte character"
                            );
                        }

                        // Uses the same shift rule as pack, so pack and unpack with one format
                        // round-trip the value.
                        var shift = e.BigEndian ? (e.Size - 1 - k) * 8 : k * 8;
                        u |= (ulong)(byte)ch << shift;
                    }

                    // The position advances only after every byte of the field has been validated.
                    idx += e.Size;
                    if (e.Signed)
                    {
                        var bits = e.Size * 8;
                        var signBit = 1UL << (bits - 1);
                        // Sign-extend by subtracting 2^bits when the top bit is set. For example,
                        // byte 0xFF read as b gives 255 - 256 = -1, and FE FF read as
                        // little-endian h gives 65534 - 65536 = -2.
                        var s =
                            (u & signBit) != 0
                                ? unchecked((long)u - (long)(1UL << bits))
                                : (long)u;
                        results.Add(DynValue.NewNumber(s));
                    }
                    else
                    {
                        // Unsigned values are at most 2^32 - 1, which a Lua double holds exactly.
                        results.Add(DynValue.NewNumber((long)u));
                    }

                    break;
                }
                case 'c':
                    // The field is returned as raw characters, so zero padding written by pack
                    // comes back as part of the string.
                    results.Add(DynValue.NewString(data.Substring(idx, e.Size)));
                    idx += e.Size;

                    break;
                case 'x':
                    // Padding bytes are skipped without producing a result value.
                    idx++;

                    break;
            }
        }

        // The last result is the 1-based position just past the consumed bytes. It can be passed
        // straight back as pos to continue parsing the same string.
        results.Add(DynValue.NewNumber(idx + 1));
        return DynValue.NewTuple(results.ToArray());
    }
}
