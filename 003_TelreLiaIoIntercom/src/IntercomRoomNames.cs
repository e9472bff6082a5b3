using System.Security.Cryptography;
using System.Text;

namespace TelreLia.Io.Intercom;

/// <summary>
/// LiveKit room names, all qualified by the tenant of the server's credentials:
/// <c>{tenant}-ch-{channelId}</c>, <c>{tenant}-src-{sourceId}</c> and <c>{tenant}-ai-{endpointId}-{requesterKey}</c>.
/// </summary>
public static class IntercomRoomNames
{
    private const string ChannelMarker = "-ch-";

    /// <summary>The room of an intercom channel.</summary>
    public static string Channel(string tenantId, string channelId)
        => $"{Part(tenantId, nameof(tenantId))}{ChannelMarker}{Part(channelId, nameof(channelId))}";

    /// <summary>The channel id of a channel room of <paramref name="tenantId"/>; null for any other room.</summary>
    public static string? ChannelIdFromRoom(string tenantId, string? roomName)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrEmpty(roomName)) return null;
        var prefix = tenantId + ChannelMarker;
        return roomName.StartsWith(prefix, StringComparison.Ordinal) && roomName.Length > prefix.Length
            ? roomName[prefix.Length..]
            : null;
    }

    /// <summary>The room a contribute, ingest or generator source publishes into.</summary>
    public static string Source(string tenantId, string sourceId)
        => $"{Part(tenantId, nameof(tenantId))}-src-{Part(sourceId, nameof(sourceId))}";

    /// <summary>A requester's own room with a voice assistant endpoint.</summary>
    public static string Assistant(string tenantId, string endpointId, string requesterKey)
        => $"{Part(tenantId, nameof(tenantId))}-ai-{Part(endpointId, nameof(endpointId))}-{Part(requesterKey, nameof(requesterKey))}";

    /// <summary>A short, room-name-safe key standing for a participant identity (16 hex chars of its SHA-256).</summary>
    public static string RequesterKey(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity))
            throw new ArgumentException("Identity is required", nameof(identity));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity.Trim()));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    /// <summary>Checks one part of a room name: not blank, and only letters, digits, '-', '_' or '.'.</summary>
    private static string Part(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{name} is required", name);
        foreach (var c in value)
            if (!(char.IsLetterOrDigit(c) || c is '-' or '_' or '.'))
                throw new ArgumentException($"{name} '{value}' holds '{c}', which a room name cannot carry", name);
        return value;
    }
}
