using System.Text.Json.Nodes;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Ai;

/// <summary>
/// Connection to one external MCP server. Opening initializes the session and lists its tools;
/// the list is refreshed every <see cref="McpClientEndpointOptions.RefreshIntervalSeconds"/> and
/// <see cref="ToolsChanged"/> is raised whenever it differs from the last one.
/// </summary>
public sealed class McpClientEndpoint : EndpointBase
{
    private readonly McpClientEndpointOptions _options;
    private readonly McpJsonRpcClient _client;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private volatile IReadOnlyList<McpDiscoveredTool> _tools = [];
    private bool _initialized;
    private string? _serverName;
    private CancellationTokenSource? _runCts;
    private Task? _refreshTask;

    public McpClientEndpoint(string name, McpClientEndpointOptions options, ILogger<McpClientEndpoint> logger)
        : base(name)
    {
        _options = options;
        _logger = logger;
        _client = new McpJsonRpcClient(options.ServerUrl, options.Headers,
            TimeSpan.FromSeconds(Math.Max(1, options.RequestTimeoutSeconds)));
    }

    public override EndpointKind Kind => EndpointKind.Ai;
    public override EndpointDirection Direction => EndpointDirection.Bidirectional;
    public override string ProviderType => "mcp-client";
    public McpClientEndpointOptions Options => _options;

    /// <summary>The tools the server advertised at the last successful refresh.</summary>
    public IReadOnlyList<McpDiscoveredTool> Tools => _tools;

    /// <summary>Raised after a refresh that changed the tool list (or emptied it on close).</summary>
    public event EventHandler? ToolsChanged;

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // Like the LLM endpoint, the endpoint opens even when the server is unreachable; the
        // refresh loop keeps trying and reports the state through Health.
        IsOpen = true;
        await RefreshToolsAsync(ct);
        _runCts = new CancellationTokenSource();
        if (_options.RefreshIntervalSeconds > 0)
            _refreshTask = Task.Run(() => RefreshLoopAsync(_runCts.Token));
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        _runCts?.Cancel();
        if (_refreshTask is not null)
        {
            try { await _refreshTask.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None); }
            catch { }
            _refreshTask = null;
        }
        _runCts?.Dispose();
        _runCts = null;
        _initialized = false;
        var hadTools = _tools.Count > 0;
        _tools = [];
        await base.CloseAsync(ct);
        if (hadTools) ToolsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Initializes the session if needed and re-reads the tool list. Failures are reported as a
    /// degraded health and leave the previous list in place.
    /// </summary>
    public async Task RefreshToolsAsync(CancellationToken ct = default)
    {
        await _refreshLock.WaitAsync(ct);
        bool changed;
        try
        {
            if (!_initialized)
            {
                var init = await _client.InitializeAsync(ct);
                _serverName = init.ServerName;
                _initialized = true;
            }

            var listed = await _client.ListToolsAsync(ct);
            var tools = new List<McpDiscoveredTool>();
            foreach (var node in listed)
            {
                if (node?["name"]?.GetValue<string>() is not { Length: > 0 } toolName) continue;
                var schema = node["inputSchema"];
                tools.Add(new McpDiscoveredTool(
                    toolName,
                    node["description"]?.GetValue<string>(),
                    schema?.ToJsonString() ?? "{}",
                    McpToolSchema.ToCommandArgs(schema)));
            }

            changed = !SameTools(_tools, tools);
            _tools = tools;
            var health = EndpointHealth.Healthy($"Connected — {_serverName ?? _options.ServerUrl}, {tools.Count} tool(s)");
            health.Metrics["server"] = _serverName;
            health.Metrics["tools"] = tools.Count;
            SetHealth(health);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A server that restarted forgets the session, so the next attempt initializes again.
            _initialized = false;
            _logger.LogWarning(ex, "MCP server {Url} not reachable for endpoint {Name}", _options.ServerUrl, Name);
            SetHealth(EndpointHealth.Degraded($"MCP server not reachable: {ex.Message}"));
            return;
        }
        finally
        {
            _refreshLock.Release();
        }

        if (changed) ToolsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Calls one of the server's tools (tools/call) with its JSON arguments.</summary>
    public Task<McpJsonRpcClient.ToolCallResult> CallToolAsync(string toolName, string argumentsJson, CancellationToken ct = default)
    {
        if (!IsOpen) throw new InvalidOperationException($"MCP client endpoint '{Name}' is not running");
        return _client.CallToolAsync(toolName, argumentsJson, ct);
    }

    public override async Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        if (!IsOpen) return Health;
        try
        {
            await _client.PingAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return Health;
        }
        catch (Exception ex)
        {
            _initialized = false;
            SetHealth(EndpointHealth.Degraded($"MCP server not reachable: {ex.Message}"));
        }
        return Health;
    }

    public override async ValueTask DisposeAsync()
    {
        await CloseAsync();
        await base.DisposeAsync();
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(_options.RefreshIntervalSeconds), ct);
                await RefreshToolsAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static bool SameTools(IReadOnlyList<McpDiscoveredTool> a, IReadOnlyList<McpDiscoveredTool> b) =>
        a.Count == b.Count && a.Zip(b).All(p =>
            p.First.Name == p.Second.Name
            && p.First.Description == p.Second.Description
            && p.First.InputSchemaJson == p.Second.InputSchemaJson);
}
