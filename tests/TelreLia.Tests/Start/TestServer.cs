// Starts the real program in-process for a test: a temp data folder, free web, gRPC and OSC ports.
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Core.Settings;
using TelreLia.Core.Storage;

namespace TelreLia.Tests.Start;

/// <summary>
/// One running program. Its show keeps mDNS advertising off (set through the program's own
/// settings store before the start). <see cref="RestartAsync"/> starts it again on the same folder
/// and ports; disposing stops it and deletes the folder.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    // The start hands the OSC port over through a process environment variable, so starts run one
    // at a time.
    private static readonly SemaphoreSlim StartGate = new(1, 1);

    private readonly string[] _args;
    private readonly IReadOnlyDictionary<string, string?> _overrides;
    private readonly string? _environment;

    private TestServer(string dataDir, string[] args, IReadOnlyDictionary<string, string?> overrides, string? environment)
    {
        DataDir = dataDir;
        _args = args;
        _overrides = overrides;
        _environment = environment;
        Port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
        GrpcPort = int.Parse(args[Array.IndexOf(args, "--grpc-port") + 1]);
        OscPort = int.Parse(args[Array.IndexOf(args, "--osc-port") + 1]);
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
    }

    public string DataDir { get; }
    public int Port { get; }
    public int GrpcPort { get; }
    public int OscPort { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public HttpClient Http { get; }
    public ShowServer Server { get; private set; } = null!;
    public IServiceProvider Services => Server.Services;

    /// <summary>
    /// Starts a program on a new temp folder. <paramref name="extraArgs"/> go on its command line;
    /// <paramref name="overrides"/> are configuration keys; <paramref name="prepare"/> runs on the
    /// data folder before the start.
    /// </summary>
    public static async Task<TestServer> StartAsync(
        string[]? extraArgs = null,
        IReadOnlyDictionary<string, string?>? overrides = null,
        string? environment = null,
        Action<string>? prepare = null)
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "telrelia-start-" + Guid.NewGuid().ToString("N"));
        string[] args = ["--port", FreeTcpPort().ToString(), "--grpc-host", "127.0.0.1", "--grpc-port", FreeTcpPort().ToString(),
            "--osc-port", FreeUdpPort().ToString(), "--data-dir", dataDir, .. extraArgs ?? []];
        await SeedShowAsync(dataDir);
        prepare?.Invoke(dataDir);
        var server = new TestServer(dataDir, args, overrides ?? new Dictionary<string, string?>(), environment);
        await server.StartProgramAsync();
        return server;
    }

    /// <summary>Stops the program and starts it again on the same folder and ports.</summary>
    public async Task RestartAsync()
    {
        await Server.StopAsync();
        await Server.DisposeAsync();
        await StartProgramAsync();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Runs a command through <c>POST /api/v1/commands/{id}</c> and returns the result's JSON.</summary>
    public async Task<JsonElement> CommandAsync(string id, object? args = null)
    {
        using var response = await Http.PostAsJsonAsync($"/api/v1/commands/{id}", args ?? new { });
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Waits until <paramref name="condition"/> holds, polling, for at most <paramref name="seconds"/>.</summary>
    public static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (await condition()) return true;
            await Task.Delay(50);
        }
        return await condition();
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (Server is not null)
        {
            await Server.StopAsync();
            await Server.DisposeAsync();
        }
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private async Task StartProgramAsync()
    {
        var config = ShowServerConfiguration.FromArgs(_args) with
        {
            ConfigurationOverrides = _overrides,
            EnvironmentName = _environment,
            DisableWindowsServiceIntegration = true,
        };
        await StartGate.WaitAsync();
        try
        {
            Server = await ShowServer.StartAsync(config, _args);
        }
        finally
        {
            StartGate.Release();
        }
    }

    /// <summary>Writes the show the program will open with mDNS advertising off.</summary>
    private static async Task SeedShowAsync(string dataDir)
    {
        var manifest = new ShowManifestStore(new SystemDataDirectory(dataDir));
        var showRoot = manifest.GetShowRoot(manifest.EnsureMigratedAndReady());
        using var mobile = new LiteDbRepository<MobileSettings>(new ShowDataDirectory(showRoot));
        await new MobileSettingsService(mobile).SaveAsync(new MobileSettings { MdnsEnabled = false });
    }

    // The programs' ports come from below the kernel's ephemeral range (32768 and up), so a port
    // picked here is not handed out again to a test that asks the kernel for any free port.
    private static int _nextPort = 20000 + Random.Shared.Next(0, 8000);

    public static int FreeTcpPort() => NextFreePort(port =>
    {
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        listener.Stop();
    });

    public static int FreeUdpPort() => NextFreePort(port => new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Dispose());

    private static int NextFreePort(Action<int> probe)
    {
        while (true)
        {
            var port = Interlocked.Increment(ref _nextPort);
            try
            {
                probe(port);
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}

/// <summary>One program shared by the tests of a class (an xunit class fixture).</summary>
public sealed class ShowServerFixture : IAsyncLifetime
{
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await TestServer.StartAsync();

    public async Task DisposeAsync() => await Server.DisposeAsync();
}
