/*
 * Delivers an incoming webhook call to the backend that owns the matching mapping. It looks up the
 * mapping by public id, checks its IP and header rules, wraps the body in a JSON envelope and
 * posts it through the tunnel router to the script run endpoint. Every call, successful or not,
 * writes one audit record in a finally block. The status comes from the response, or from the
 * exception kind: 404 for not found, 403 for forbidden, 503 for offline.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using TelreLia.Services.Cloud.Audit;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Security;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Services.Cloud.Webhooks;

public sealed class WebhookDeliveryService
{
    private readonly WebhookMappingDataProvider _mappings;
    private readonly ServerKeyDataProvider _serverKeys;
    private readonly ITunnelRouter _router;
    private readonly CloudAuditService _audit;

    public WebhookDeliveryService(
        WebhookMappingDataProvider mappings,
        ServerKeyDataProvider serverKeys,
        ITunnelRouter router,
        CloudAuditService audit)
    {
        _mappings = mappings;
        _serverKeys = serverKeys;
        _router = router;
        _audit = audit;
    }

    /// <summary>
    /// Overload without client IP or headers; with headers null, any non-blank required header on
    /// the mapping causes a 403.
    /// </summary>
    public Task<HttpProxyResponse> DeliverAsync(
        string publicId,
        byte[] body,
        string? contentType,
        CancellationToken ct = default)
        => DeliverAsync(publicId, body, contentType, null, null, ct);

    public async Task<HttpProxyResponse> DeliverAsync(
        string publicId,
        byte[] body,
        string? contentType,
        string? clientIp,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // Decoded up front so the audit record has the body even when lookup fails; invalid UTF-8
        // bytes become replacement characters.
        var requestBodyText = Encoding.UTF8.GetString(body);
        WebhookMapping? mapping = null;
        HttpProxyResponse? response = null;
        var isError = false;
        // Zero means no status was set, and it is recorded as a null HttpStatus.
        var httpStatus = 0;
        string? responseBody = null;
        string? accountId = null;

        try
        {
            var found = await _mappings.FindByPublicIdAsync(publicId, ct);
            mapping = found ?? throw new WebhookNotFoundException(publicId);

            EnforceIngressRules(mapping, clientIp, headers);

            var key = await _serverKeys.GetByIdAsync(mapping.ServerKeyId, ct);
            // A missing server key leaves the audit account id null, but routing still goes ahead
            // and the router decides whether the target is offline.
            accountId = key?.OwnerAccountId;
            // Prefer the rename-safe scriptId target; fall back to slug for mappings created
            // before the change (empty ScriptId).
            var path = !string.IsNullOrWhiteSpace(mapping.ScriptId)
                ? "/api/v1/scripts/" + Uri.EscapeDataString(mapping.ScriptId) + "/run"
                : "/api/v1/scripts/by-slug/" + Uri.EscapeDataString(mapping.ScriptSlug ?? "") + "/run";
            // Path example: ScriptId "abc" gives "/api/v1/scripts/abc/run"; an empty ScriptId with
            // slug "my hook" gives "/api/v1/scripts/by-slug/my%20hook/run". The original body
            // travels as a string inside this envelope, which is serialized and base64-encoded.
            var innerEnvelope = new
            {
                kind = "cloud-webhook",
                publicId,
                body = requestBodyText,
                contentType
            };
            var request = new HttpProxyRequest
            {
                Method = "POST",
                Path = path,
                Headers = new Dictionary<string, string>
                {
                    ["Content-Type"] = "application/json",
                    ["X-EvlaVel-Cloud-Webhook"] = publicId
                },
                BodyBase64 = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(JsonSerializer.Serialize(innerEnvelope, TunnelJson.Options)))
            };
            response = await _router.HttpProxyAsync(mapping.ServerKeyId, request, ct);
            httpStatus = response.StatusCode;
            // A status of 400 or above is audited as an error, but the response is still returned
            // rather than thrown.
            isError = response.StatusCode >= 400;
            // The response body is decoded as UTF-8 text for the audit record.
            responseBody = response.BodyBase64 == null
                ? null
                : Encoding.UTF8.GetString(Convert.FromBase64String(response.BodyBase64));
            return response;
        }
        catch (WebhookNotFoundException)
        {
            isError = true;
            httpStatus = 404;
            responseBody = "{\"error\":\"Webhook not found\"}";
            throw;
        }
        catch (WebhookForbiddenException ex)
        {
            isError = true;
            httpStatus = 403;
            responseBody = JsonSerializer.Serialize(new { error = ex.Message });
            throw;
        }
        catch (TunnelOfflineException)
        {
            isError = true;
            httpStatus = 503;
            responseBody = "{\"error\":\"Target server offline\"}";
            throw;
        }
        catch (Exception)
        {
            // Other failures are audited with no status and no response body before being
            // rethrown.
            isError = true;
            throw;
        }
        finally
        {
            sw.Stop();
            // Uses the caller's token; if this write throws, its exception replaces the original
            // result or exception.
            await _audit.WriteAsync(new CloudAuditLog
            {
                Kind = "webhook",
                AccountId = accountId,
                ServerKeyId = mapping?.ServerKeyId,
                PublicId = publicId,
                ContentType = contentType,
                RequestBody = requestBodyText,
                ResponseBody = responseBody,
                HttpStatus = httpStatus != 0 ? httpStatus : null,
                DurationMs = sw.ElapsedMilliseconds,
                IsError = isError
            }, ct);
        }
    }

    private static void EnforceIngressRules(
        WebhookMapping mapping,
        string? clientIp,
        IReadOnlyDictionary<string, string>? headers)
    {
        // The IP check runs before the header checks, so a blocked address gets the IP message
        // even when headers are also wrong.
        if (!CidrMatcher.IsAllowed(clientIp, mapping.AllowedCidrs))
            throw new WebhookForbiddenException("Source IP not allowed");

        if (mapping.RequiredHeaders is { Count: > 0 })
        {
            // A null header set is treated as empty, so every non-blank required header then
            // fails.
            headers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, expected) in mapping.RequiredHeaders)
            {
                // Blank header names in the mapping are skipped rather than failing the call.
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                // Header names match without regard to case, but values must match exactly, case
                // included.
                if (!TryGetHeader(headers, name, out var actual)
                    || !string.Equals(actual, expected, StringComparison.Ordinal))
                    throw new WebhookForbiddenException($"Missing or invalid header '{name}'");
            }
        }
    }

    private static bool TryGetHeader(
        IReadOnlyDictionary<string, string> headers,
        string name,
        out string value)
    {
        // Tries the dictionary's own comparer first, then a case-insensitive scan, so a required
        // "X-Key" still finds a supplied "x-key" when the dictionary is case-sensitive.
        if (headers.TryGetValue(name, out value!))
            return true;
        foreach (var kvp in headers)
        {
            if (string.Equals(kvp.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = kvp.Value;
                return true;
            }
        }

        value = "";
        return false;
    }
}

public sealed class WebhookNotFoundException : Exception
{
    public string PublicId { get; }
    public WebhookNotFoundException(string publicId)
        : base($"Webhook '{publicId}' not found")
    {
        PublicId = publicId;
    }
}

public sealed class WebhookForbiddenException : Exception
{
    public WebhookForbiddenException(string message) : base(message)
    {
    }
}
