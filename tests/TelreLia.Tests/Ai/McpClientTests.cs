/*
 * Runs the MCP client path end to end against McpServerStandIn. An McpClientEndpoint is opened and
 * registered in an EndpointRegistry, McpClientCommandCoordinator turns the tools it discovers into
 * commands, and CommandBus runs those commands as tools/call requests. The first test checks how
 * each JSON Schema property becomes a command argument, that the configured header reaches the
 * server on every request, and that removing the endpoint removes its commands. The second test
 * covers periodic tool refresh, the server's unknown-tool error and the endpoint's health once the
 * server is gone. Each test starts the coordinator before it registers an endpoint and stops it at
 * the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Modules;
using TelreLia.Io;
using TelreLia.Io.Ai;

namespace TelreLia.Tests.Ai;

public class McpClientTests
{
    /// <summary>
    /// Grants every role every permission, so the CommandBus permission check never blocks the MCP
    /// commands under test.
    /// </summary>
    private sealed class AllowAll : IPermissionService
    {
        public bool HasPermission(string role, string permission) => true;
    }

    /// <summary>
    /// Holds one property for each schema shape the mapping handles: an integer with a description,
    /// a number with a default, a boolean, an enum and an object. Only channel is required.
    /// </summary>
    private const string MixSchema = """
        {"type":"object","properties":{
          "channel":{"type":"integer","description":"Mixer channel"},
          "level":{"type":"number","default":0.8},
          "mute":{"type":"boolean"},
          "bus":{"enum":["main","mon"]},
          "scene":{"type":"object","description":"Scene recall"}},
         "required":["channel"]}
        """;

    /// <summary>
    /// Tool handler returning (IsError, Text). A positive integer channel gives a success text that
    /// echoes level, bus and the name inside scene. A missing, zero or negative channel gives the
    /// error text. For example, channel 3, level 0.5, bus "mon" and scene {"name":"Act 2"} give
    /// "channel 3 at 0.5 on mon, scene Act 2".
    /// </summary>
    private static (bool, string) SetLevel(JsonObject args) =>
        args["channel"]?.GetValue<int>() is int channel && channel > 0
            ? (false, $"channel {channel} at {args["level"]} on {args["bus"]}, scene {args["scene"]?["name"]}")
            : (true, "channel must be positive");

    /// <summary>
    /// Every request from this endpoint carries X-Show-Token "t-1", which the server records and
    /// the first test checks. A refreshSeconds of 0 is what the first test uses, because it does
    /// not wait on periodic refresh.
    /// </summary>
    private static McpClientEndpoint CreateEndpoint(McpServerStandIn server, int refreshSeconds = 0) =>
        new("desk tools", new McpClientEndpointOptions(server.Url, new Dictionary<string, string> { ["X-Show-Token"] = "t-1" }, 5, refreshSeconds),
            NullLogger<McpClientEndpoint>.Instance);

    [Fact]
    public async Task Discovered_tools_become_commands_that_call_the_server()
    {
        // The server stays up for the whole test, and await using disposes it last.
        await using var server = await McpServerStandIn.StartAsync();
        server.AddTool("set_level", "Sets a mixer channel level", MixSchema, SetLevel);
        var registry = new EndpointRegistry();
        var commands = new CommandRegistry();
        var coordinator = new McpClientCommandCoordinator(registry, commands, NullLogger<McpClientCommandCoordinator>.Instance);
        var changed = new List<string>();
        // Records the endpoint id of each command-set change, so the test can count additions and
        // removals.
        coordinator.CommandsChanged += (_, id) => changed.Add(id);
        await coordinator.StartAsync(CancellationToken.None);

        await using var mcp = CreateEndpoint(server);
        await mcp.OpenAsync();
        registry.AddEndpoint(mcp);
        Assert.Equal(EndpointHealthState.Healthy, mcp.Health.State);
        Assert.Contains("show-tools", mcp.Health.Message);

        // The command id comes from the endpoint id and the tool name. There is exactly one
        // command because the server has one tool, and one change event names this endpoint.
        var id = McpClientCommandCoordinator.CommandId(mcp.Id, "set_level");
        var command = Assert.Single(commands.All);
        Assert.Equal(id, command.Id);
        Assert.Equal("Sets a mixer channel level", command.Summary);
        Assert.Equal(mcp.Id, Assert.Single(changed));

        var args = command.Args!.ToDictionary(a => a.Key);
        // Schema integer and number both map to "number", and the required list sets Required on
        // channel alone.
        Assert.Equal(("number", true), (args["channel"].Type, args["channel"].Required));
        Assert.Equal(("number", "0.8"), (args["level"].Type, args["level"].Default));
        Assert.Equal("toggle", args["mute"].Type);
        Assert.Equal("select", args["bus"].Type);
        Assert.Equal(["main", "mon"], args["bus"].Options!.Select(o => o.Value));
        // An object property becomes a text argument, and its tooltip is the schema description
        // with " (Raw JSON for this parameter)" appended.
        Assert.Equal(("text", "Scene recall (Raw JSON for this parameter)"), (args["scene"].Type, args["scene"].Tooltip));

        var bus = new CommandBus(commands, new AllowAll());
        // scene is sent as a JSON string. The expected "scene Act 2" shows that it reaches the
        // handler as an object, because the handler reads its name field.
        var call = JsonSerializer.Deserialize<Dictionary<string, object?>>(
            """{"channel":3,"level":0.5,"bus":"mon","scene":"{\"name\":\"Act 2\"}"}""")!;
        var ok = await bus.ExecuteAsync(id, call, new ShowContext());
        Assert.True(ok.Success, ok.Error);
        // The tool's text reply comes back inside ok.Data.
        Assert.Contains("channel 3 at 0.5 on mon, scene Act 2", JsonSerializer.Serialize(ok.Data));

        // Channel 0 makes the handler return isError, and the bus result carries the tool's text
        // as Error.
        var bad = await bus.ExecuteAsync(id, new Dictionary<string, object?> { ["channel"] = 0 }, new ShowContext());
        Assert.Equal("channel must be positive", bad.Error);
        // Checks every recorded request, initialize and notifications included, not just the tool
        // calls.
        Assert.All(server.TokensSeen, t => Assert.Equal("t-1", t));

        // Unregistering the endpoint drops its commands and raises a second change event.
        await registry.RemoveAsync(mcp.Id);
        Assert.Empty(commands.All);
        Assert.Equal(2, changed.Count);
        await coordinator.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Tool_list_changes_follow_the_server_and_a_lost_server_degrades_the_endpoint()
    {
        // Not declared with await using, because the test disposes the server partway through to
        // simulate losing it.
        var server = await McpServerStandIn.StartAsync();
        server.AddTool("cue_go", "Fires a cue", """{"type":"object","properties":{"cue":{"type":"integer"}}}""",
            a => (false, $"cue {a["cue"]} fired"));
        var registry = new EndpointRegistry();
        var commands = new CommandRegistry();
        var coordinator = new McpClientCommandCoordinator(registry, commands, NullLogger<McpClientCommandCoordinator>.Instance);
        await coordinator.StartAsync(CancellationToken.None);
        // A one-second refresh interval. This test registers the endpoint before opening it,
        // unlike the first test.
        await using var mcp = CreateEndpoint(server, refreshSeconds: 1);
        registry.AddEndpoint(mcp);
        // Each ToolsChanged releases the semaphore once. The first wait expects the discovery done
        // at open.
        var refreshed = new SemaphoreSlim(0);
        mcp.ToolsChanged += (_, _) => refreshed.Release();
        await mcp.OpenAsync();
        Assert.True(await refreshed.WaitAsync(TimeSpan.FromSeconds(5)));

        // Swaps the server's tools. The next periodic refresh must raise ToolsChanged within 5 s
        // and leave cue_stop as the only command.
        server.RemoveTool("cue_go");
        server.AddTool("cue_stop", "Stops a cue", """{"type":"object"}""", _ => (false, "stopped"));
        Assert.True(await refreshed.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal([McpClientCommandCoordinator.CommandId(mcp.Id, "cue_stop")], commands.All.Select(c => c.Id));

        var unknown = new McpJsonRpcClient(server.Url, new Dictionary<string, string>(), TimeSpan.FromSeconds(5));
        await unknown.InitializeAsync(CancellationToken.None);
        var rpc = await Assert.ThrowsAsync<McpRpcException>(() => unknown.CallToolAsync("cue_go", "[1]", CancellationToken.None));
        Assert.Equal(-32602, rpc.Code);

        // With the server gone, the refresh fails. The endpoint turns Degraded but keeps its last
        // known tool list of one tool.
        await server.DisposeAsync();
        await mcp.RefreshToolsAsync();
        Assert.Equal(EndpointHealthState.Degraded, mcp.Health.State);
        Assert.Single(mcp.Tools);
        await coordinator.StopAsync(CancellationToken.None);
    }
}
