using System.Text;

namespace TelreLia.Io.Network;

/// <summary>
/// Represents an OSC (Open Sound Control) message with an address pattern and optional arguments.
/// </summary>
public class OscMessage
{
    /// <summary>
    /// Gets the OSC address pattern (e.g., "/bpss/timecode/001/current").
    /// </summary>
    public required string Address { get; init; }
    
    /// <summary>
    /// Gets the arguments for this OSC message.
    /// </summary>
    public List<object> Arguments { get; init; } = new();
    
    /// <summary>
    /// Creates an OSC message with the specified address and arguments.
    /// </summary>
    /// <param name="address">The OSC address pattern.</param>
    /// <param name="args">Optional arguments to include.</param>
    /// <returns>A new OSC message.</returns>
    public static OscMessage Create(string address, params object[] args)
    {
        return new OscMessage
        {
            Address = address,
            Arguments = args.ToList()
        };
    }
    
    /// <summary>
    /// Gets the argument at the specified index with the specified type.
    /// </summary>
    /// <typeparam name="T">The expected type of the argument.</typeparam>
    /// <param name="index">The argument index (default 0).</param>
    /// <returns>The argument cast to type T, or default(T) if not found or incompatible.</returns>
    public T? GetArgument<T>(int index = 0)
    {
        if (index < 0 || index >= Arguments.Count)
            return default;
        
        var arg = Arguments[index];
        if (arg is T typed)
            return typed;
        
        try
        {
            // Convert.ChangeType throws for types it cannot convert (and for null when T is a
            // value type); the catch turns that into default.
            return (T)Convert.ChangeType(arg, typeof(T));
        }
        catch
        {
            return default;
        }
    }
    
    /// <summary>
    /// Gets an integer argument at the specified index.
    /// </summary>
    public int GetInt(int index = 0)
    {
        if (Arguments.Count <= index)
            return 0;
        
        var arg = Arguments[index];
        // Casting a float or double to int drops the fraction, so 2.9f gives 2.
        return arg switch
        {
            int i => i,
            float f => (int)f,
            double d => (int)d,
            string str when int.TryParse(str, out var result) => result,
            _ => 0
        };
    }
    
    /// <summary>
    /// Gets a float argument at the specified index.
    /// </summary>
    public float GetFloat(int index = 0)
    {
        if (Arguments.Count <= index)
            return 0f;
        
        var arg = Arguments[index];
        return arg switch
        {
            float f => f,
            int i => i,
            double d => (float)d,
            string str when float.TryParse(str, out var result) => result,
            _ => 0f
        };
    }
    
    /// <summary>
    /// Gets a string argument at the specified index.
    /// </summary>
    public string GetString(int index = 0)
    {
        if (Arguments.Count <= index)
            return string.Empty;
        
        return Arguments[index]?.ToString() ?? string.Empty;
    }
    
    /// <summary>
    /// Serializes this OSC message to binary format (OSC 1.0 spec).
    /// </summary>
    /// <returns>The serialized OSC message bytes.</returns>
    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        
        // Write address pattern (string, null-padded to 4-byte boundary)
        WriteString(ms, Address);
        
        // Write type tag string (string, null-padded to 4-byte boundary)
        var typeString = "," + string.Concat(Arguments.Select(GetTypeTag));
        // An argument list that is empty still writes a lone "," tag string, padded to 4 bytes.
        WriteString(ms, typeString);
        
        // Write arguments
        foreach (var arg in Arguments)
        {
            WriteArgument(ms, arg);
        }
        
        // ToArray copies the bytes out, so the result stays valid after the stream is disposed at
        // the end of this method.
        return ms.ToArray();
    }
    
    /// <summary>
    /// Deserializes an OSC message from binary format.
    /// </summary>
    /// <param name="data">The binary OSC message data.</param>
    /// <returns>The deserialized OSC message, or null if parsing fails.</returns>
    public static OscMessage? Parse(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            
            // Read address pattern
            var address = ReadString(ms);
            // OSC addresses begin with '/'; anything else, or an empty address, is rejected rather
            // than returned half-read.
            if (string.IsNullOrEmpty(address) || !address.StartsWith('/'))
                return null;
            
            // Read type tag string
            var typeString = ReadString(ms);
            // A message with no type tag string is read as having no arguments.
            if (string.IsNullOrEmpty(typeString))
                typeString = ",";
            else if (!typeString.StartsWith(','))
                return null;
            
            var arguments = new List<object>();
            
            // Read arguments
            foreach (char typeTag in typeString.Skip(1))
            {
                // Nil and impulse tags yield null and carry no bytes; an unknown tag throws, so the
                // message is discarded rather than read at the wrong position.
                var arg = ReadArgument(ms, typeTag);
                if (arg != null)
                    arguments.Add(arg);
            }
            
            return new OscMessage
            {
                Address = address,
                Arguments = arguments
            };
        }
        catch
        {
            // Covers any exception from the reads, so malformed input yields null instead of an
            // exception.
            return null;
        }
    }
    
    /// <summary>
    /// Each tag must match what WriteArgument writes for the same value; a tag without matching
    /// bytes shifts every later argument.
    /// </summary>
    private static char GetTypeTag(object arg) => arg switch
    {
        int => 'i',
        float => 'f',
        string => 's',
        bool b => b ? 'T' : 'F',
        _ => 's'
    };
    
    private static void WriteString(MemoryStream ms, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        ms.Write(bytes);
        ms.WriteByte(0); // null terminator
        
        // Pad to 4-byte boundary
        var padding = 4 - ((bytes.Length + 1) % 4);
        if (padding < 4)
        {
            for (int i = 0; i < padding; i++)
                ms.WriteByte(0);
        }
    }
    
    private static void WriteArgument(MemoryStream ms, object arg)
    {
        switch (arg)
        {
            case int i:
                WriteInt32(ms, i);
                break;
            case float f:
                WriteFloat(ms, f);
                break;
            case string s:
                var normalized = OscText.Normalize(s);
                WriteString(ms, normalized);
                break;
            // T and F carry their value in the type tag alone, so no argument bytes are written.
            case bool:
                break;
            // GetTypeTag tags any other type as 's', so its bytes here must be a padded string or
            // the reader falls out of step.
            default:
                // Tagged as 's', so write its text form
                WriteString(ms, OscText.Normalize(arg?.ToString() ?? string.Empty));
                break;
        }
    }
    
    private static void WriteInt32(MemoryStream ms, int value)
    {
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes); // Big endian for OSC
        ms.Write(bytes);
    }
    
    private static void WriteFloat(MemoryStream ms, float value)
    {
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes); // Big endian for OSC
        ms.Write(bytes);
    }
    
    private static string ReadString(MemoryStream ms)
    {
        var bytes = new List<byte>();
        int b;
        // Stops at the first zero byte and also at end of stream (-1), so a string with no
        // terminator reads to the end without throwing.
        while ((b = ms.ReadByte()) > 0)
        {
            bytes.Add((byte)b);
        }
        
        // Skip padding
        var padding = 4 - ((bytes.Count + 1) % 4);
        if (padding < 4)
            ms.Position += padding;
        
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
    
    private static object? ReadArgument(MemoryStream ms, char tag)
    {
        return tag switch
        {
            'i' => ReadInt32(ms),
            'f' => ReadFloat(ms),
            's' => ReadString(ms),
            'S' => ReadString(ms),
            't' => ReadInt64(ms),
            'c' or 'r' or 'm' => ReadInt32(ms),
            'T' => true,
            'F' => false,
            'd' => ReadDouble(ms),
            'h' => ReadInt64(ms),
            'b' => ReadBlob(ms),
            'N' or 'I' => null,
            _ => throw new FormatException($"Unsupported OSC type tag '{tag}'.")
        };
    }

    private static double ReadDouble(MemoryStream ms) => BitConverter.Int64BitsToDouble(ReadInt64(ms));

    private static long ReadInt64(MemoryStream ms)
    {
        var bytes = new byte[8];
        ms.ReadExactly(bytes);
        return System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(bytes);
    }

    /// <summary>An int32 size, the bytes, then padding to a 4-byte boundary.</summary>
    private static byte[] ReadBlob(MemoryStream ms)
    {
        var data = new byte[ReadInt32(ms)];
        ms.ReadExactly(data);
        ms.Position += (4 - data.Length % 4) % 4;
        return data;
    }
    
    private static int ReadInt32(MemoryStream ms)
    {
        var bytes = new byte[4];
        // Reads 4 bytes with no check on the count read; when fewer remain, the unread bytes stay
        // zero.
        ms.Read(bytes, 0, 4);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return BitConverter.ToInt32(bytes);
    }
    
    private static float ReadFloat(MemoryStream ms)
    {
        var bytes = new byte[4];
        ms.Read(bytes, 0, 4);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return BitConverter.ToSingle(bytes);
    }
    
    /// <summary>
    /// Returns a string representation of this OSC message.
    /// </summary>
    public override string ToString()
    {
        return $"{Address} [{string.Join(", ", Arguments.Select(a => a?.ToString() ?? "null"))}]";
    }
}
