using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Cloud-side audit log entry. One row per cloud→on-prem proxied request,
/// containing both the request and the response (truncated where large).
/// TTL'd via <see cref="ExpiresAt"/> so old rows clean up automatically.
/// </summary>
[CloudCollection("CloudAuditLogs")]
public class CloudAuditLog : ICloudEntity
{
    /// <summary>Unique id — guid per row.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Entry classification — drives which detail fields are populated.
    /// • <c>mcp-request</c> / <c>mcp-response</c> — MCP-level diagnostics with
    ///   tool name + args + result.
    /// • <c>http-request</c> / <c>http-response</c> — legacy raw HTTP-level
    ///   diagnostics retained for older data and review pages.
    /// • <c>error</c> — generic gateway/upstream error summary.
    /// </summary>
    public string Kind { get; set; } = "";

    /// <summary>
    /// Account that owned the API key. Filled on every row so we can filter
    /// per-account without joining. For webhook firings (no auth context)
    /// this is the account that owned the MAPPING — also useful.
    /// </summary>
    public string? AccountId { get; set; }

    /// <summary>Which API key was used. Null for OAuth calls.</summary>
    public string? ServerKeyId { get; set; }

    // ── MCP-level fields (populated for kind=mcp-request|mcp-response|error) ──

    /// <summary>MCP method (initialize / tools/list / tools/call / notifications/initialized).</summary>
    public string? McpMethod { get; set; }

    /// <summary>Tool name on tools/call.</summary>
    public string? ToolName { get; set; }

    /// <summary>JSON of tool arguments. Truncated to ~2 KB.</summary>
    public string? ArgumentsJson { get; set; }

    /// <summary>Tool result text (first 2 KB of concatenated content blocks).</summary>
    public string? ResultText { get; set; }

    // ── HTTP-level fields (populated for kind=http-request|http-response) ──

    /// <summary>
    /// Auth method that ran on THIS request / response. One of
    /// <c>mcp-key</c>, <c>oauth</c>, <c>webhook-public-id</c>,
    /// <c>unauthenticated</c>, <c>connection</c>, or null when not yet known (early reject).
    /// </summary>
    public string? AuthType { get; set; }

    /// <summary>
    /// For OAuth auth: email of the user who minted the token.
    /// Lets you tell which actual user is hitting your account when
    /// you share it.
    /// </summary>
    public string? CallerEmail { get; set; }

    /// <summary>User-Agent header from the inbound request, for spot-checking
    /// which client app is calling.</summary>
    public string? ClientUserAgent { get; set; }

    /// <summary>Resolved client IP (CF-Connecting-IP preferred).</summary>
    public string? ClientIp { get; set; }

    /// <summary>HTTP <c>/m/&lt;publicId&gt;</c> path id, when applicable.</summary>
    public string? PublicId { get; set; }

    /// <summary>Duration of the proxy round-trip.</summary>
    public long DurationMs { get; set; }

    /// <summary>True for an error response (HTTP status NOT 2xx/204).</summary>
    public bool IsError { get; set; }

    /// <summary>Upstream HTTP status code.</summary>
    public int? HttpStatus { get; set; }

    /// <summary>Content-Type the on-prem server claimed.</summary>
    public string? ContentType { get; set; }

    /// <summary>Request body, truncated.</summary>
    public string? RequestBody { get; set; }

    /// <summary>Response body, truncated.</summary>
    public string? ResponseBody { get; set; }

    /// <summary>When the log row was written.</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Time at which Mongo's TTL index deletes the row.</summary>
    public DateTimeOffset ExpiresAt { get; set; }
}
