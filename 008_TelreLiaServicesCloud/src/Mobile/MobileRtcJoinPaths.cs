/*
 * Adjusts JSON responses from join and session endpoints so mobile clients connect to LiveKit
 * through the cloud signaling relay instead of the addresses the server returned.
 * RequiresRtcRewrite selects the request paths, and CloudSignalingUrl builds the relay URL from
 * the public base URL. RewriteAndStampTurn first runs RewriteRtcUrls, then reparses the result to
 * add TURN credentials. Both passes walk the document recursively with Utf8JsonWriter and copy
 * everything they do not change; a response whose root is not an object is returned unchanged.
 */
using System.Text.Json;
using TelreLia.Services.Cloud.Turn;

namespace TelreLia.Services.Cloud.Mobile;

/// <summary>
/// Rewrites <c>rtcUrl</c> on application/json responses so mobile clients reach LiveKit
/// via the cloud <c>/livekit/{serverKeyId}</c> signaling proxy.
/// </summary>
public static class MobileRtcJoinPaths
{
    public static bool RequiresRtcRewrite(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Intercom paths qualify only when they also contain "/join" or "/rejoin"; the webrtc
        // checks are plain substring matches anywhere in the path.
        if (path.Contains("/intercom/", StringComparison.OrdinalIgnoreCase)
            && (path.Contains("/join", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/rejoin", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (path.Contains("/webrtc/sessions", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Contains("/webrtc/remote-browser/", StringComparison.OrdinalIgnoreCase)) return true;
        return path.Contains("/webrtc/preview", StringComparison.OrdinalIgnoreCase);
    }

    public static string CloudSignalingUrl(string publicBaseUrl, string serverKeyId)
    {
        var http = (publicBaseUrl ?? "").Trim().TrimEnd('/');
        // An https base becomes wss and an http base becomes ws, while ws or wss bases are kept. A
        // base with no scheme gets wss prepended, and an empty or null base stays empty, giving
        // just "/livekit/{serverKeyId}".
        var ws = http.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? "wss://" + http["https://".Length..]
            : http.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? "ws://" + http["http://".Length..]
                : http.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                  || http.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
                    ? http
                    : !string.IsNullOrEmpty(http)
                        ? "wss://" + http
                        : http;
        return $"{ws}/livekit/{serverKeyId}";
    }

    /// <summary>Deep-rewrite every <c>rtcUrl</c> property in a response JSON document.</summary>
    public static string RewriteRtcUrls(string json, string signalingRelayUrl)
    {
        if (string.IsNullOrWhiteSpace(json)) return json;
        // Invalid JSON makes Parse throw; only blank input is returned untouched.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return json;

        using var ms = new MemoryStream();
        // The writer is disposed, and so flushed, before the stream's bytes are read back.
        using (var writer = new Utf8JsonWriter(ms))
            WriteObject(writer, doc.RootElement, signalingRelayUrl);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteObject(Utf8JsonWriter writer, JsonElement obj, string signaling)
    {
        writer.WriteStartObject();
        var sawRelay = false;
        foreach (var prop in obj.EnumerateObject())
        {
            // Only a string rtcUrl is replaced; a non-string rtcUrl is copied or recursed into
            // like any other property.
            if (prop.NameEquals("rtcUrl") && prop.Value.ValueKind == JsonValueKind.String)
            {
                writer.WriteString("rtcUrl", signaling);
                // Each object gets at most one rtcUrlRelay, set to the relay URL. Whichever of
                // rtcUrl or an existing rtcUrlRelay comes first writes it, and a later existing
                // rtcUrlRelay is dropped.
                if (!sawRelay)
                    writer.WriteString("rtcUrlRelay", signaling);
                sawRelay = true;
            }
            else if (prop.NameEquals("rtcUrlRelay"))
            {
                if (!sawRelay)
                {
                    writer.WriteString("rtcUrlRelay", signaling);
                    sawRelay = true;
                }
            }
            else if (prop.Value.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName(prop.Name);
                WriteObject(writer, prop.Value, signaling);
            }
            else if (prop.Value.ValueKind == JsonValueKind.Array)
            {
                writer.WritePropertyName(prop.Name);
                writer.WriteStartArray();
                foreach (var item in prop.Value.EnumerateArray())
                {
                    // Objects inside arrays are rewritten too; other items, including arrays
                    // nested directly in arrays, are copied as they are.
                    if (item.ValueKind == JsonValueKind.Object)
                        WriteObject(writer, item, signaling);
                    else
                        item.WriteTo(writer);
                }
                writer.WriteEndArray();
            }
            else
            {
                prop.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Rewrites <c>rtcUrl</c> and injects a minted TURN block on the root object and on
    /// every nested JSON object that carries rtcUrl.
    /// </summary>
    public static string RewriteAndStampTurn(string json, string signalingRelayUrl, TurnCredentials creds)
    {
        // The document is parsed twice: once inside RewriteRtcUrls and again here on its output.
        json = RewriteRtcUrls(json, signalingRelayUrl);
        if (string.IsNullOrWhiteSpace(json)) return json;
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return json;

        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
            WriteObjectStampingTurn(writer, doc.RootElement, creds, isRoot: true);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteObjectStampingTurn(
        Utf8JsonWriter writer, JsonElement obj, TurnCredentials creds, bool isRoot)
    {
        writer.WriteStartObject();
        var sawDirectRtc = false;
        // Presence is enough here, whatever the type of the rtcUrl value.
        var hasRtcUrl = obj.TryGetProperty("rtcUrl", out _);
        foreach (var prop in obj.EnumerateObject())
        {
            // Existing turn blocks are dropped at every level, but only the root and objects
            // carrying rtcUrl get a new one, so a nested object without rtcUrl loses its turn
            // block.
            if (prop.NameEquals("turn")) continue; // replaced with cloud-minted block
            if (prop.NameEquals("directRtcUrls"))
                sawDirectRtc = true;

            writer.WritePropertyName(prop.Name);
            if (prop.Value.ValueKind == JsonValueKind.Object)
                WriteObjectStampingTurn(writer, prop.Value, creds, isRoot: false);
            else if (prop.Value.ValueKind == JsonValueKind.Array)
            {
                writer.WriteStartArray();
                foreach (var item in prop.Value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                        WriteObjectStampingTurn(writer, item, creds, isRoot: false);
                    else
                        item.WriteTo(writer);
                }
                writer.WriteEndArray();
            }
            else
                prop.Value.WriteTo(writer);
        }

        // The root always ends up with directRtcUrls, an empty array when the response had none.
        if (isRoot && !sawDirectRtc)
        {
            writer.WritePropertyName("directRtcUrls");
            writer.WriteStartArray();
            writer.WriteEndArray();
        }

        if (isRoot || hasRtcUrl)
            WriteTurn(writer, creds);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes username, password, realm and uris from the credentials, with uris as a string array
    /// in the credentials' order.
    /// </summary>
    private static void WriteTurn(Utf8JsonWriter writer, TurnCredentials creds)
    {
        writer.WritePropertyName("turn");
        writer.WriteStartObject();
        writer.WriteString("username", creds.Username);
        writer.WriteString("password", creds.Password);
        writer.WriteString("realm", creds.Realm);
        writer.WritePropertyName("uris");
        writer.WriteStartArray();
        foreach (var u in creds.Uris) writer.WriteStringValue(u);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
