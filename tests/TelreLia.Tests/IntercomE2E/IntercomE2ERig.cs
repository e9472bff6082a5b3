using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

/// <summary>
/// An intercom on a temp folder, as the program joins it: LiteDB repositories, credentials, the sidecar manager
/// running the stand-in livekit-server on a free loopback port, tokens, the room service and the IntercomService.
/// </summary>
internal sealed class IntercomE2ERig : IAsyncDisposable
{
    private readonly List<IDisposable> _repositories = new();

    private IntercomE2ERig(string dir, int port)
    {
        Dir = dir;
        Port = port;
        Credentials = LiveKitCredentials.LoadOrCreate(dir);
        Manager = new LiveKitServerManager(dir, NullLogger<LiveKitServerManager>.Instance);
        Tokens = new LiveKitTokenService(() => Credentials);
        RoomService = new LiveKitRoomServiceClient(() => Credentials);
        var show = new ShowDataDirectory(Path.Combine(dir, "show"));
        Intercom = new IntercomService(() => Credentials, Repository<IntercomSettings>(show), Repository<IntercomChannel>(show),
            Repository<IntercomRoute>(show), Manager, Tokens, RoomService, NullLogger<IntercomService>.Instance,
            endpointRegistry: Registry, webRtcHttpPortOverride: port, sidecarLease: Lease);
    }

    public string Dir { get; }
    public int Port { get; }
    public LiveKitCredentials Credentials { get; }
    public LiveKitServerManager Manager { get; }
    public LiveKitTokenService Tokens { get; }
    public LiveKitRoomServiceClient RoomService { get; }
    public EndpointRegistry Registry { get; } = new();
    public WebRtcSidecarLease Lease { get; } = new();
    public IntercomService Intercom { get; }

    /// <summary>The loopback signal URL of the stand-in server.</summary>
    public string RtcUrl => $"ws://127.0.0.1:{Port}";

    /// <summary>Builds the rig and initialises the intercom; <paramref name="startSidecar"/> also starts the server.</summary>
    public static async Task<IntercomE2ERig> StartAsync(bool startSidecar = true, int? port = null)
    {
        LiveKitStandInBinary.Use();
        var dir = Path.Combine(Path.GetTempPath(), "telrelia-intercom-e2e-" + Guid.NewGuid().ToString("N"));
        var rig = new IntercomE2ERig(dir, port ?? FreePort());
        await rig.Intercom.InitializeAsync();
        if (startSidecar)
            Assert.True(await rig.Intercom.EnsureSidecarAsync(), rig.Manager.StatusMessage);
        return rig;
    }

    /// <summary>A LiteDB repository in the rig's show folder, disposed with the rig.</summary>
    public LiteDbRepository<T> Repository<T>(ShowDataDirectory? show = null) where T : class, IHasId
    {
        var repository = new LiteDbRepository<T>(show ?? new ShowDataDirectory(Path.Combine(Dir, "show")));
        _repositories.Add(repository);
        return repository;
    }

    /// <summary>A TCP port nothing listens on at the moment.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await Manager.StopAsync();
        Manager.Dispose();
        foreach (var repository in _repositories)
            repository.Dispose();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
