using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;

namespace TelreLia.Io.Intercom;

/// <summary>
/// A LiveKit server as an endpoint (<c>webrtc-server</c>): either its own sidecar process with its own credentials
/// in <c>dataDir</c>, or a view of the shared intercom sidecar.
/// </summary>
public sealed class WebRtcServerEndpoint : EndpointBase
{
    public const string ProviderTypeName = "webrtc-server";

    private readonly IntercomSettings _settings;
    private readonly Func<LiveKitCredentials> _credentials;

    /// <summary>
    /// A server on <paramref name="httpPort"/> (RTC ports <paramref name="rtcPortStart"/>..<paramref name="rtcPortEnd"/>).
    /// With <paramref name="sharedManager"/> and <paramref name="sharedCredentials"/> it fronts the shared sidecar;
    /// otherwise it runs its own from <paramref name="dataDir"/>.
    /// </summary>
    public WebRtcServerEndpoint(
        string name,
        string dataDir,
        int httpPort,
        int rtcPortStart,
        int rtcPortEnd,
        string? assignedNodeId,
        ILoggerFactory loggerFactory,
        LiveKitServerManager? sharedManager = null,
        Func<LiveKitCredentials>? sharedCredentials = null) : base(name)
    {
        IsSharedManager = sharedManager is not null && sharedCredentials is not null;
        if (IsSharedManager)
        {
            Manager = sharedManager!;
            _credentials = sharedCredentials!;
        }
        else
        {
            Manager = new LiveKitServerManager(dataDir, loggerFactory.CreateLogger<LiveKitServerManager>());
            var own = LiveKitCredentials.LoadOrCreate(dataDir);
            _credentials = () => own;
        }
        AssignedNodeId = string.IsNullOrWhiteSpace(assignedNodeId) ? null : assignedNodeId;
        _settings = new IntercomSettings { LiveKitPort = httpPort, RtcPortStart = rtcPortStart, RtcPortEnd = rtcPortEnd };
        Tokens = new LiveKitTokenService(_credentials);
        RoomService = new LiveKitRoomServiceClient(_credentials) { HttpPort = httpPort };
        Manager.StatusChanged += _ => ReportStatus();
        Config = new Dictionary<string, object>
        {
            ["httpPort"] = httpPort,
            ["rtcPortStart"] = rtcPortStart,
            ["rtcPortEnd"] = rtcPortEnd,
            ["assignedNodeId"] = AssignedNodeId ?? "",
            ["shared"] = IsSharedManager,
        };
    }

    public override EndpointKind Kind => EndpointKind.Media;
    public override EndpointDirection Direction => EndpointDirection.Bidirectional;
    public override string ProviderType => ProviderTypeName;

    /// <summary>The process manager of the server.</summary>
    public LiveKitServerManager Manager { get; }

    /// <summary>Join and admin tokens signed with the server's keys.</summary>
    public LiveKitTokenService Tokens { get; }

    /// <summary>The server's room service.</summary>
    public LiveKitRoomServiceClient RoomService { get; }

    /// <summary>The server's API key and secret.</summary>
    public LiveKitCredentials Credentials => _credentials();

    /// <summary>HTTP (signal) port of the server.</summary>
    public int HttpPort => _settings.LiveKitPort;

    /// <summary>True when this endpoint fronts the shared intercom sidecar rather than its own process.</summary>
    public bool IsSharedManager { get; }

    /// <summary>Cluster node the server runs on; null for this node.</summary>
    public string? AssignedNodeId { get; }

    /// <summary>Starts the server unless it is already up; true when it runs.</summary>
    public Task<bool> EnsureRunningAsync(CancellationToken ct = default)
        => Manager.StartAsync(_settings, Credentials, ct);

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen) return;
        IsOpen = true;
        SetHealth(EndpointHealth.Degraded("Starting LiveKit server…"));
        await EnsureRunningAsync(ct);
        ReportStatus();
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        if (!IsSharedManager)
            await Manager.StopAsync();
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
    }

    private void ReportStatus()
    {
        if (!IsOpen) return;
        SetHealth(Manager.Status is LiveKitStatus.Running or LiveKitStatus.Adopted
            ? EndpointHealth.Healthy($"LiveKit on port {HttpPort}")
            : EndpointHealth.Degraded(Manager.StatusMessage ?? Manager.Status.ToString()));
    }
}
