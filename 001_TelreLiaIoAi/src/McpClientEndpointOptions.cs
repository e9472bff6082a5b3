namespace TelreLia.Io.Ai;

/// <summary>
/// Configuration needed to connect to one external MCP server.
/// </summary>
/// <param name="ServerUrl">The external MCP server's HTTP endpoint, e.g. <c>http://127.0.0.1:12345/</c>.</param>
/// <param name="Headers">Extra HTTP headers to send on every request.</param>
/// <param name="RequestTimeoutSeconds">Per-request HTTP timeout.</param>
/// <param name="RefreshIntervalSeconds">How often, in seconds, the tool list is refreshed.</param>
public sealed record McpClientEndpointOptions(
    string ServerUrl,
    IReadOnlyDictionary<string, string> Headers,
    int RequestTimeoutSeconds,
    int RefreshIntervalSeconds);
