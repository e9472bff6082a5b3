using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.Services.Cloud.Tunnel;

/// <summary>
/// Presence timing: heartbeats every 5 s, a record counts as online for 60 s after its last
/// heartbeat (about 12 missed beats), and the 2 minute value is longer than that online window.
/// </summary>
public static class TunnelPresence
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan TtlExpireAfter = TimeSpan.FromMinutes(2);
}

public sealed class StateChangedNotify
{
    public string Resource { get; set; } = "";
    public string? Id { get; set; }
    public JsonElement? Payload { get; set; }
}

public sealed class TunnelFrame
{
    /// <summary>
    /// Short wire names ("ch", "kind") are fixed by attribute and override the camelCase policy, so
    /// both ends must use exactly these keys.
    /// </summary>
    [JsonPropertyName("ch")]
    public TunnelChannelType Channel { get; set; }

    [JsonPropertyName("kind")]
    public TunnelMessageKind Kind { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("streamId")]
    public string? StreamId { get; set; }

    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }
}

public sealed class TunnelHello
{
    public string TelreLiaVersion { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string? ShowId { get; set; }
    public string? ShowName { get; set; }
    public string[] Capabilities { get; set; } = [];
    public int? LiveKitPort { get; set; }
    public int? LiveKitTcpPort { get; set; }

    /// <summary>
    /// Carried in the hello but not copied into presence by the registry.
    /// </summary>
    public string? McpBearerToken { get; set; }

    public string? LoopbackBaseUrl { get; set; }

    public string? SessionPublicKeyPem { get; set; }
}

public sealed class TunnelHelloAck
{
    public string NodeId { get; set; } = "";
    public string ProtocolVersion { get; set; } = "1";
    public string? SessionId { get; set; }
    public string? CloudSessionPublicKeyPem { get; set; }
}

public sealed class HttpProxyRequest
{
    public string Method { get; set; } = "GET";
    public string Path { get; set; } = "/";
    public Dictionary<string, string>? Headers { get; set; }
    public string? BodyBase64 { get; set; }
}

public sealed class HttpProxyResponse
{
    public int StatusCode { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public string? BodyBase64 { get; set; }

    /// <summary>
    /// Separate from TunnelJson.Options so the error body always writes its key as "error".
    /// </summary>
    private static readonly JsonSerializerOptions OptionsForError = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Normalize the proxy response. A status code outside 100–999 is
    /// translated to 502 Bad Gateway, with the original error (if any)
    /// preserved as a JSON body.
    /// </summary>
    public static HttpProxyResponse EnsureValid(HttpProxyResponse response, JsonElement? rawPayload = null)
    {
        // Accepts any three-digit code, including codes HTTP does not define; 0 or a negative
        // value from a failed proxy call falls through to 502.
        if (response.StatusCode >= 100 && response.StatusCode <= 999)
        {
            return response;
        }

        // Pull the original error out of the raw payload before we discard
        // it — we want diagnostic visibility in the response body.
        string errorText = "Bad gateway from show server tunnel";
        // An "error" property on the raw payload wins; the body is only checked when the payload
        // has none. A non-string error value is kept as its raw JSON text.
        if (rawPayload.HasValue
            && rawPayload.Value.ValueKind == System.Text.Json.JsonValueKind.Object
            && rawPayload.Value.TryGetProperty("error", out var errorProp))
        {
            var raw = errorProp.ValueKind == System.Text.Json.JsonValueKind.String
                ? errorProp.GetString()
                : errorProp.GetRawText();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                errorText = raw;
            }
        }
        else if (!string.IsNullOrWhiteSpace(response.BodyBase64))
        {
            // Invalid base64, invalid JSON, or a non-object root all throw and land in the catch,
            // leaving the fallback message.
            try
            {
                var bytes = Convert.FromBase64String(response.BodyBase64);
                using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
                if (doc.RootElement.TryGetProperty("error", out var alt))
                {
                    var raw = alt.ValueKind == System.Text.Json.JsonValueKind.String
                        ? alt.GetString()
                        : alt.GetRawText();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        errorText = raw;
                    }
                }
            }
            catch
            {
                // Body isn't JSON — keep the fallback message.
            }
        }

        var bodyJson = System.Text.Json.JsonSerializer.Serialize(
            new { error = errorText },
            OptionsForError);

        // Headers use a case-insensitive comparer so later lookups of Content-Type match any
        // casing.
        return new HttpProxyResponse
        {
            StatusCode = 502,
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Content-Type"] = "application/json",
            },
            BodyBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(bodyJson)),
        };
    }
}

public sealed class CommandRequest
{
    public string Id { get; set; } = "";
    public JsonElement? Args { get; set; }
}

public sealed class CommandResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Result { get; set; }
}

public sealed class MintMobileCodeRequest
{
    public string? DisplayName { get; set; }
    public string[]? Scopes { get; set; }
}

public sealed class MintMobileCodeResponse
{
    public string Code { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public string DeepLink { get; set; } = "";
}

/// <summary>RPC request from TelreLia to mint a shareable browser-viewer link.</summary>
public sealed class MintRemoteBrowserInviteRequest
{
    /// <summary>The slot identifier.</summary>
    public string SlotId { get; set; } = "";
    public string? SlotName { get; set; }
    public bool IsDefault { get; set; }
    public int? MaxUses { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool RequireAuth { get; set; }
    public string[]? AllowedEmails { get; set; }
    /// <summary>Whether the viewer page shows start/stop screen share.</summary>
    public bool AllowScreenShare { get; set; }
    public bool AllowAudio { get; set; } = true;
    public bool AllowVideo { get; set; } = true;
    /// <summary>When set, the viewer opens view-only. Default off.</summary>
    public bool ViewOnly { get; set; } = false;
}

/// <summary>RPC response — the public viewer URL. <see cref="Url"/> is null and
/// <see cref="Error"/> set when the cloud could not mint (e.g. offline).</summary>
public sealed class MintRemoteBrowserInviteResponse
{
    public string? Url { get; set; }
    /// <summary>The invite row's id.</summary>
    public string InviteId { get; set; } = "";
    /// <summary>Prefix of the token. Diagnostic only.</summary>
    public string TokenPrefix { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>Whether an existing invite was returned instead of a new one.</summary>
    public bool Reused { get; set; } = false;
    public string? Error { get; set; }
}

/// <summary>RPC request to revoke invites for a slot.</summary>
public sealed class RevokeRemoteBrowserInvitesRequest
{
    public string SlotId { get; set; } = "";
}

/// <summary>RPC request from TelreLia to mint an intercom viewer invite.</summary>
public sealed class MintIntercomInviteRequest
{
    public string[]? AllowedChannelIds { get; set; }
    public string? AuthMode { get; set; }
    public string? Password { get; set; }
    public bool RequireAuth { get; set; }
    public string[]? AllowedEmails { get; set; }
    public string[]? DefaultActionDecks { get; set; }
    public string[]? OptionalActionDecks { get; set; }
    public bool AllowTalk { get; set; } = true;
    public bool AllowVideo { get; set; }
    public int? MaxUses { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>RPC response — public viewer URL. <see cref="Url"/> is null and
/// <see cref="Error"/> set when the cloud could not mint.</summary>
public sealed class MintIntercomInviteResponse
{
    public string? Url { get; set; }
    public string InviteId { get; set; } = "";
    public string TokenPrefix { get; set; } = "";
    public string AuthMode { get; set; } = "anonymous";
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? Error { get; set; }
}

/// <summary>RPC request to revoke an intercom viewer invite.</summary>
public sealed class RevokeIntercomInviteRequest
{
    public string InviteId { get; set; } = "";
}

/// <summary>Payload for opening a per-connection stream.</summary>
public sealed class StreamOpenRequest
{
    public string Target { get; set; } = "";
    public string? Path { get; set; }
    public int? Port { get; set; }
}

public static class TunnelJson
{
    /// <summary>
    /// Case-insensitive reading lets either end send PascalCase or camelCase; nulls are omitted on
    /// write, so optional fields vanish from frames instead of appearing as null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public static byte[] SerializeFrame(TunnelFrame frame) =>
        JsonSerializer.SerializeToUtf8Bytes(frame, Options);

    /// <summary>
    /// A literal JSON null frame becomes an exception rather than a null return, so callers never
    /// see a null frame.
    /// </summary>
    public static TunnelFrame DeserializeFrame(ReadOnlySpan<byte> utf8) =>
        JsonSerializer.Deserialize<TunnelFrame>(utf8, Options)
        ?? throw new InvalidOperationException("Invalid tunnel frame");

    public static T? DeserializePayload<T>(JsonElement? payload)
    {
        // Both a missing payload and JSON null yield default(T), which is null for reference
        // types.
        if (payload is null or { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
        {
            return default;
        }

        return payload.Value.Deserialize<T>(Options);
    }

    public static JsonElement ToElement<T>(T value) =>
        JsonSerializer.SerializeToElement(value, Options);
}
