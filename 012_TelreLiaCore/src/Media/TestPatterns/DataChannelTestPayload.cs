using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.Core.Media.TestPatterns;

/// <summary>
/// One data-channel test packet: who sent it, its sequence number, when, and its content. Sent as
/// JSON; the compact binary form (<see cref="TryParseBinary"/>) is little-endian: magic "BPDT" (4),
/// sequence (8), UTC ticks (8), then generator id, content and route hint, each as a 2-byte length
/// and UTF-8 bytes.
/// </summary>
public sealed class DataChannelTestPayload
{
    public const string TypeName = "bps.test.data";
    public const uint BinaryMagic = 0x54445042; // "BPDT" LE

    [JsonPropertyName("type")] public string Type { get; init; } = TypeName;
    [JsonPropertyName("generatorId")] public string GeneratorId { get; init; } = "";
    [JsonPropertyName("seq")] public long Sequence { get; init; }
    [JsonPropertyName("sentUtcTicks")] public long SentUtcTicks { get; init; }
    [JsonPropertyName("content")] public string Content { get; init; } = "";
    [JsonPropertyName("routeHint")] public string? RouteHint { get; init; }

    /// <summary>The packet as UTF-8 JSON.</summary>
    public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this);

    /// <summary>Parses a JSON packet; false when the bytes are not JSON of this type.</summary>
    public static bool TryParseJson(byte[] data, out DataChannelTestPayload? payload)
    {
        payload = null;
        try
        {
            var parsed = JsonSerializer.Deserialize<DataChannelTestPayload>(data);
            if (parsed is null || parsed.Type != TypeName || string.IsNullOrEmpty(parsed.GeneratorId)) return false;
            payload = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the binary form; false (leaving <paramref name="payload"/> as it was) on a bad magic or length.
    /// </summary>
    public static bool TryParseBinary(byte[] data, ref DataChannelTestPayload? payload)
    {
        ReadOnlySpan<byte> span = data;
        if (span.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(span) != BinaryMagic) return false;
        var sequence = BinaryPrimitives.ReadInt64LittleEndian(span[4..]);
        var ticks = BinaryPrimitives.ReadInt64LittleEndian(span[12..]);
        var offset = 20;
        if (!TryReadString(span, ref offset, out var generatorId)
            || !TryReadString(span, ref offset, out var content)
            || !TryReadString(span, ref offset, out var routeHint)
            || generatorId.Length == 0)
            return false;
        payload = new DataChannelTestPayload
        {
            GeneratorId = generatorId,
            Sequence = sequence,
            SentUtcTicks = ticks,
            Content = content,
            RouteHint = routeHint.Length == 0 ? null : routeHint,
        };
        return true;
    }

    private static bool TryReadString(ReadOnlySpan<byte> span, ref int offset, out string value)
    {
        value = "";
        if (span.Length < offset + 2) return false;
        var length = BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
        offset += 2;
        if (span.Length < offset + length) return false;
        value = Encoding.UTF8.GetString(span.Slice(offset, length));
        offset += length;
        return true;
    }
}
