/*
 * Manages intercom channels, routes, LLM voice bindings and channel source members kept in
 * repositories, and gives a joining client a LiveKit token and signal URLs for the channel's room.
 * Media calls go through ResolveActiveWebRtcServer, which prefers an open webrtc-server endpoint
 * usable on this node and otherwise falls back to the shared LiveKit manager, token service and
 * room client passed to the constructor. The shared sidecar runs on demand: InitializeAsync loads
 * settings, applies port overrides, may provision a default endpoint, and starts the sidecar only
 * when endpoints, channels or enabled routes need it. StopSidecarIfIdleAsync stops it again once
 * nothing does. One semaphore serialises starting, stopping and settings updates, and changes are
 * announced through the ChannelsChanged, RoutesChanged, LlmBindingsChanged and EnabledChanged
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

public class IntercomService
{
    private readonly IRepository<IntercomSettings> _settingsRepo;
    private readonly IRepository<IntercomChannel> _channelRepo;
    private readonly IRepository<IntercomRoute> _routeRepo;
    private readonly LiveKitServerManager _liveKit;
    private readonly LiveKitTokenService _tokens;
    private readonly LiveKitRoomServiceClient _roomService;
    private readonly ILogger<IntercomService> _logger;
    /// <summary>
    /// The registry, config store and both accessors are optional. Without a registry, every
    /// Active* property falls back to the shared LiveKit objects, and without a config store no
    /// default endpoint is provisioned.
    /// </summary>
    private readonly IEndpointRegistry? _endpointRegistry;
    private readonly IEndpointConfigStore? _endpointConfigStore;
    /// <summary>
    /// Accessors rather than instances are stored so the lifecycle and cluster services are
    /// resolved on each use and can become available after construction. The properties below
    /// invoke them again on every read.
    /// </summary>
    private readonly Func<IEndpointLifecycleService?>? _endpointLifecycleAccessor;
    private readonly Func<IClusterService?>? _clusterServiceAccessor;
    /// <summary>
    /// Id of the endpoint that EnsureDefaultWebRtcEndpointAsync creates. ResolveActiveWebRtcServer
    /// ranks it after every other matching endpoint.
    /// </summary>
    public const string DefaultWebRtcEndpointId = "webrtc-server-intercom-default";

    /// <summary>
    /// When set, these win over the stored settings each time settings are loaded or replaced,
    /// through ApplyWebRtcPortOverrides.
    /// </summary>
    private readonly int? _webRtcHttpPortOverride;
    private readonly int? _webRtcRtcPortOverride;
    /// <summary>
    /// While this lease has holders, StopSidecarIfIdleAsync leaves the shared sidecar running
    /// whatever the other demand checks say.
    /// </summary>
    private readonly WebRtcSidecarLease? _sidecarLease;

    private readonly Func<LiveKitCredentials> _credentials;

    private IEndpointLifecycleService? _endpointLifecycle => _endpointLifecycleAccessor?.Invoke();
    private IClusterService? _clusterService => _clusterServiceAccessor?.Invoke();

    public event Action<bool>? EnabledChanged;
    public event Action? ChannelsChanged;
    public event Action? RoutesChanged;

    /// <summary>
    /// Capacity one, so only one start, stop or settings update runs at a time. It is not
    /// reentrant: nothing holding it may call EnsureSidecarAsync or StopSidecarIfIdleAsync, which
    /// is why JoinChannelAsync calls EnsureSidecarAsync without holding it.
    /// </summary>
    private readonly SemaphoreSlim _toggleGate = new(1, 1);
    /// <summary>
    /// Holds defaults until InitializeAsync loads the "intercom" record. InitializeAsync,
    /// ReloadShowDefinitionsAsync and UpdateSettingsAsync each replace the whole object.
    /// </summary>
    private IntercomSettings _settings = new();

    public IntercomService(Func<LiveKitCredentials> credentials,
        IRepository<IntercomSettings> settingsRepo, IRepository<IntercomChannel> channelRepo, IRepository<IntercomRoute> routeRepo,
        LiveKitServerManager liveKit, LiveKitTokenService tokens, LiveKitRoomServiceClient roomService, ILogger<IntercomService> logger,
        IEndpointRegistry? endpointRegistry = null, IEndpointConfigStore? endpointConfigStore = null,
        Func<IEndpointLifecycleService?>? endpointLifecycleAccessor = null, Func<IClusterService?>? clusterServiceAccessor = null,
        int? webRtcHttpPortOverride = null, int? webRtcRtcPortOverride = null, WebRtcSidecarLease? sidecarLease = null)
    {
        _credentials = credentials;
        _settingsRepo = settingsRepo;
        _channelRepo = channelRepo;
        _routeRepo = routeRepo;
        _liveKit = liveKit;
        _tokens = tokens;
        _roomService = roomService;
        _logger = logger;
        _endpointRegistry = endpointRegistry;
        _endpointConfigStore = endpointConfigStore;
        _endpointLifecycleAccessor = endpointLifecycleAccessor;
        _clusterServiceAccessor = clusterServiceAccessor;
        _webRtcHttpPortOverride = webRtcHttpPortOverride;
        _webRtcRtcPortOverride = webRtcRtcPortOverride;
        _sidecarLease = sidecarLease;
        // These are type-level assignments, so the most recently constructed instance decides what
        // the sidecar URL helper and the per-node media providers see.
        WebRtcSidecarUrl.ClusterAccessor = clusterServiceAccessor;
        // Only the shared manager's status changes are watched, but IsEnabled reads the active
        // manager. EnabledChanged is raised just when that value differs from the last one raised;
        // _lastEnabled starts false, so the first switch to Running reports true.
        liveKit.StatusChanged += _ =>
        {
            if (IsEnabled != _lastEnabled) EnabledChanged?.Invoke(_lastEnabled = IsEnabled);
        };
        // Let per-node media providers resolve the shared server's
        // config store, token service and logger lazily.
        WebRtcSfuAccess.ConfigStoreAccessor = () => endpointConfigStore;
        WebRtcSfuAccess.LocalTokensAccessor = () => tokens;
        WebRtcSfuAccess.LoggerAccessor = () => logger;
    }


    public IntercomSettings Settings => _settings;

    /// <summary>True while the LiveKit server runs; the enable and disable commands start and stop it.</summary>
    public bool IsEnabled => LiveKitStatus is LiveKitStatus.Running;
    private bool _lastEnabled;
    /// <summary>
    /// Each of these re-resolves the active server on every read.
    /// </summary>
    public LiveKitStatus LiveKitStatus => ActiveManager.Status;
    public string TenantId => ActiveCredentials.TenantId;

    public LiveKitCredentials Credentials => _credentials();

    /// <summary>
    /// Keeps open webrtc-server endpoints that are unassigned or assigned to this node; with no
    /// cluster service every open one qualifies. OrderBy is stable, so registry order decides among
    /// equals, and any match other than the default endpoint wins over it. Returns null when there
    /// is no registry or no match, which sends the Active* properties to the shared objects.
    /// </summary>
    public WebRtcServerEndpoint? ResolveActiveWebRtcServer()
    {
        if (_endpointRegistry == null)
            return null;

        var endpoints = _endpointRegistry.GetByProvider("webrtc-server")
            .OfType<WebRtcServerEndpoint>()
            .Where(e => e.IsOpen)
            .ToList();
        if (endpoints.Count == 0)
            return null;

        var local = _clusterService?.ThisNode.NodeId;
        return endpoints
            .Where(e => e.AssignedNodeId == null || local == null || string.Equals(e.AssignedNodeId, local, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Id == DefaultWebRtcEndpointId ? 1 : 0)
            .FirstOrDefault();
    }

    /// <summary>
    /// Each property calls ResolveActiveWebRtcServer on its own, so two reads can land on different
    /// endpoints if the registry changes between them. Code that needs a manager, tokens and port
    /// from one server resolves once instead, as JoinChannelAsync and GetStatusSnapshot do.
    /// </summary>
    private LiveKitServerManager ActiveManager => ResolveActiveWebRtcServer()?.Manager ?? _liveKit;
    private LiveKitTokenService ActiveTokens => ResolveActiveWebRtcServer()?.Tokens ?? _tokens;
    private LiveKitRoomServiceClient ActiveRoomService => ResolveActiveWebRtcServer()?.RoomService ?? _roomService;
    private LiveKitCredentials ActiveCredentials => ResolveActiveWebRtcServer()?.Credentials ?? Credentials;
    private int ActivePort => ResolveActiveWebRtcServer()?.HttpPort ?? _settings.LiveKitPort;

    /// <summary>
    /// Creates a default webrtc-server endpoint only when none is configured at all. It is skipped
    /// on cluster clients and when the store or lifecycle service is absent. The endpoint takes its
    /// ports from the current _settings, so overrides must already be applied.
    /// </summary>
    private async Task EnsureDefaultWebRtcEndpointAsync(CancellationToken ct)
    {
        if (_endpointConfigStore == null || _endpointLifecycle == null)
            return;
        var cluster = _clusterService;
        if (cluster != null && cluster.Role == ClusterRole.Client)
            return;

        var all = await _endpointConfigStore.LoadAllAsync();
        if (all.Any(c => c.ProviderType == "webrtc-server"))
            return;

        var config = new EndpointConfig(
            DefaultWebRtcEndpointId,
            "webrtc-server",
            "WebRTC Server (Intercom default)",
            AutoStart: true,
            Properties: new Dictionary<string, string>
            {
                ["httpPort"] = _settings.LiveKitPort.ToString(),
                ["rtcPortStart"] = _settings.RtcPortStart.ToString(),
                ["rtcPortEnd"] = _settings.RtcPortEnd.ToString()
            },
            AssignedNodeId: _clusterService?.ThisNode.NodeId);
        // The config is saved before the endpoint is opened. A failure in either step is logged
        // and swallowed, so initialisation continues on the shared sidecar.
        try
        {
            await _endpointConfigStore.SaveAsync(config);
            await _endpointLifecycle.OpenEndpointAsync(config, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to auto-provision the default webrtc-server endpoint");
        }
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The LiveKit sidecar is demand-driven: the shared SFU only starts at
        // node startup when something still needs it — a webrtc plane endpoint,
        // configured channels or enabled routes. With nothing demanding it, the
        // SFU stays down until something calls EnsureSidecarAsync.
        var loaded = await _settingsRepo.GetAsync("intercom");
        // A missing record is replaced by saved defaults, so later loads find one.
        if (loaded == null)
        {
            loaded = new IntercomSettings();
            await _settingsRepo.SaveAsync(loaded);
        }
        _settings = loaded;
        // The overrides must run before provisioning, so the default endpoint's httpPort and rtc
        // range carry the overridden values.
        ApplyWebRtcPortOverrides();
        await EnsureDefaultWebRtcEndpointAsync(ct);

        if (await HasWebRtcPlaneDemandAsync())
            await EnsureSidecarAsync(ct);
    }

    /// <summary>
    /// Only endpoints that are open and report IsSharedManager count, which makes an open
    /// shared-manager endpoint keep the sidecar up in StopSidecarIfIdleAsync.
    /// </summary>
    private bool HasOpenSharedWebRtcServer()
    {
        var registry = _endpointRegistry;
        if (registry == null)
            return false;
        return registry.GetByProvider("webrtc-server")
            .OfType<WebRtcServerEndpoint>()
            .Any(e => e.IsOpen && e.IsSharedManager);
    }

    /// <summary>
    /// The checks run from registry to config store to channels to routes and stop at the first
    /// hit. Any channel counts, even one with no routes, but only enabled routes do.
    /// </summary>
    private async Task<bool> HasWebRtcPlaneDemandAsync()
    {
        if (_endpointRegistry != null)
        {
            if (_endpointRegistry.GetAll().Any(ep => IsWebRtcPlaneProvider(ep.ProviderType)))
                return true;
        }
        if (_endpointConfigStore != null)
        {
            var configs = await _endpointConfigStore.LoadAllAsync();
            if (configs.Any(c => IsWebRtcPlaneProvider(c.ProviderType)))
                return true;
        }
        var channels = await _channelRepo.GetAllAsync();
        if (channels.Count > 0)
            return true;
        var routes = await _routeRepo.GetAllAsync();
        if (routes.Any(r => r.Enabled))
            return true;
        return false;
    }

    /// <summary>
    /// Matches by prefix for ingest and egress and by substring for remote-browser, ignoring case.
    /// "webrtc-server" itself matches none of these, so server endpoints are not demand here.
    /// </summary>
    private static bool IsWebRtcPlaneProvider(string providerType) =>
        providerType.StartsWith("webrtc-ingest", StringComparison.OrdinalIgnoreCase)
        || providerType.StartsWith("webrtc-egress", StringComparison.OrdinalIgnoreCase)
        || providerType.Contains("remote-browser", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true at once if the active manager is running, starting or restarting. A non-shared
    /// active manager is never started here; the result only reports whether it is running or
    /// starting at that moment. Otherwise the shared manager is started with the current settings
    /// and credentials, and StartAsync's result is returned.
    /// </summary>
    public async Task<bool> EnsureSidecarAsync(CancellationToken ct = default)
    {
        await _toggleGate.WaitAsync(ct);
        try
        {
            var manager = ActiveManager;
            var isShared = ReferenceEquals(manager, _liveKit);
            var status = manager.Status;
            if (status is LiveKitStatus.Running or LiveKitStatus.Starting or LiveKitStatus.Restarting)
                return true;
            if (!isShared)
                return manager.Status is LiveKitStatus.Running or LiveKitStatus.Starting;

            return await _liveKit.StartAsync(_settings, Credentials, ct);
        }
        finally
        {
            _toggleGate.Release();
        }
    }

    /// <summary>
    /// Stops only when the lease has no holders, no open shared webrtc-server endpoint exists and
    /// HasWebRtcPlaneDemandAsync finds nothing. Even then it stops only if the shared manager is
    /// the active one, so a shared sidecar behind an active non-shared endpoint is left as it is.
    /// </summary>
    public async Task StopSidecarIfIdleAsync(CancellationToken ct = default)
    {
        await _toggleGate.WaitAsync(ct);
        try
        {
            if (_sidecarLease?.HasHolders == true)
                return;
            var hasDemand = HasOpenSharedWebRtcServer();
            if (!hasDemand)
                hasDemand = await HasWebRtcPlaneDemandAsync();
            if (hasDemand)
                return;
            if (ReferenceEquals(ActiveManager, _liveKit))
                await _liveKit.StopAsync();
        }
        finally
        {
            _toggleGate.Release();
        }
    }

    private void ApplyWebRtcPortOverrides()
    {
        // The rtc override sets a fixed 20-port range: an override of 50000 gives RtcPortStart
        // 50000 and RtcPortEnd 50019.
        if (_webRtcHttpPortOverride is { } http)
            _settings.LiveKitPort = http;
        if (_webRtcRtcPortOverride is { } rtc)
        {
            _settings.RtcPortStart = rtc;
            _settings.RtcPortEnd = rtc + 19;
        }
        // Keeps the shared room client's HTTP port in step with the settings, since the settings
        // object may have just been replaced.
        _roomService.HttpPort = _settings.LiveKitPort;
    }

    /// <summary>
    /// Re-reads the same "intercom" record as InitializeAsync and raises both change events so
    /// listeners reload channels and routes. It neither provisions endpoints nor starts or stops
    /// the sidecar.
    /// </summary>
    public async Task ReloadShowDefinitionsAsync(CancellationToken ct = default)
    {
        var loaded = await _settingsRepo.GetAsync("intercom");
        if (loaded == null)
        {
            loaded = new IntercomSettings();
            await _settingsRepo.SaveAsync(loaded);
        }
        _settings = loaded;
        ApplyWebRtcPortOverrides();
        ChannelsChanged?.Invoke();
        RoutesChanged?.Invoke();
        await Task.CompletedTask;
    }

    public async Task<(bool ok, string? error)> UpdateSettingsAsync(IntercomSettings updated, CancellationToken ct = default)
    {
        await _toggleGate.WaitAsync(ct);
        try
        {
            // Forcing the id makes the save overwrite the single record that InitializeAsync and
            // ReloadShowDefinitionsAsync read. Enabled is forced to true whatever the caller sent,
            // and the method always reports success when it returns.
            updated.Id = "intercom";
            updated.Enabled = true;
            _settings = updated;
            ApplyWebRtcPortOverrides();
            await _settingsRepo.SaveAsync(updated);
            return (true, null);
        }
        finally
        {
            _toggleGate.Release();
        }
    }

    public async Task<IReadOnlyList<IntercomChannel>> GetChannelsAsync()
    {
        var all = await _channelRepo.GetAllAsync();
        // Channels with equal SortOrder fall back to creation time.
        return all.OrderBy(c => c.SortOrder).ThenBy(c => c.CreatedAt).ToList();
    }

    public Task<IntercomChannel?> GetChannelAsync(string id) => _channelRepo.GetAsync(id);

    public async Task<IntercomChannel> CreateChannelAsync(string name, string quality, string? color, string? description, bool allowVideo = false)
    {
        var all = await _channelRepo.GetAllAsync();
        var channel = new IntercomChannel
        {
            Name = name,
            Quality = NormalizeQuality(quality),
            Color = color,
            Description = description,
            AllowVideo = allowVideo,
            SortOrder = all.Count == 0 ? 0 : all.Max(c => c.SortOrder) + 1
        };
        await _channelRepo.SaveAsync(channel);
        ChannelsChanged?.Invoke();
        // Not awaited, so the channel is returned without waiting for the sidecar to start.
        _ = EnsureSidecarAsync();
        return channel;
    }

    public async Task<IntercomChannel?> UpdateChannelAsync(string id, string? name, string? quality, string? color, string? description, int? sortOrder, bool? allowVideo = null)
    {
        var channel = await _channelRepo.GetAsync(id);
        if (channel == null)
            return null;
        // A null argument leaves a field unchanged. A blank name is ignored, and an empty color or
        // description clears it to null. UpdatedAt is bumped even when nothing else changed.
        if (!string.IsNullOrWhiteSpace(name))
            channel.Name = name;
        if (quality != null)
            channel.Quality = NormalizeQuality(quality);
        if (color != null)
            channel.Color = color.Length > 0 ? color : null;
        if (description != null)
            channel.Description = description.Length > 0 ? description : null;
        if (sortOrder.HasValue)
            channel.SortOrder = sortOrder.Value;
        if (allowVideo.HasValue)
            channel.AllowVideo = allowVideo.Value;
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        ChannelsChanged?.Invoke();
        return channel;
    }

    public async Task<bool> DeleteChannelAsync(string id)
    {
        var channel = await _channelRepo.GetAsync(id);
        if (channel == null)
            return false;
        // The channel is deleted first, then every route whose ChannelId matches is deleted one by
        // one. Both events fire, since the two sets changed.
        await _channelRepo.DeleteAsync(id);

        // Garbage-collect routes pointed at this channel.
        var routes = await _routeRepo.GetAllAsync();
        foreach (var route in routes.Where(r => r.ChannelId == id))
            await _routeRepo.DeleteAsync(route.Id);

        ChannelsChanged?.Invoke();
        RoutesChanged?.Invoke();
        return true;
    }


    /// <summary>
    /// Updates authentication policy for a channel.
    /// </summary>
    public async Task<IntercomChannel?> UpdateChannelSecurityAsync(
        string id, bool requireAuth, IReadOnlyList<string> allowedRoles)
    {
        var channel = await _channelRepo.GetAsync(id);
        if (channel == null)
            return null;
        // Replaces the whole security object. Roles are trimmed, blanks are dropped and
        // case-insensitive duplicates keep their first spelling, so [" Admin", "admin", ""]
        // becomes ["Admin"]. A null list counts as empty, and JoinChannelAsync then admits any
        // authenticated user.
        channel.Security = new IntercomChannelSecurity
        {
            RequireAuth = requireAuth,
            AllowedRoles = (allowedRoles ?? Array.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        ChannelsChanged?.Invoke();
        return channel;
    }


    public event Action? LlmBindingsChanged;

    /// <summary>Attach an LLM voice client to a channel.</summary>
    public async Task<(VoiceLlmBinding? binding, string? error)> AddLlmBindingAsync(
        string channelId, string endpointId, string participantName, bool hidden, bool outputToChannelOnly, string listenMode,
        bool enabled, bool? interruptible = null, int? interruptionMinSpeechMs = null, double? interruptionSensitivity = null,
        double? responseGain = null)
    {
        // The endpoint id is only checked for blankness, not against the registry.
        var channel = await _channelRepo.GetAsync(channelId);
        if (channel == null)
            return (null, "Channel not found");
        if (string.IsNullOrWhiteSpace(endpointId))
            return (null, "endpointId is required");
        // Defaults are a participant name of "AI Assistant", interruptible, 300 ms minimum speech
        // and sensitivity and gain of 1.0. Each numeric value is clamped, so a requested 10 ms
        // minimum is stored as 40.
        var binding = new VoiceLlmBinding
        {
            EndpointId = endpointId.Trim(),
            ParticipantName = string.IsNullOrWhiteSpace(participantName) ? "AI Assistant" : participantName.Trim(),
            Hidden = hidden,
            OutputToChannelOnly = outputToChannelOnly,
            ListenMode = LlmListenModes.Normalize(listenMode),
            Enabled = enabled,
            Interruptible = interruptible ?? true,
            InterruptionMinSpeechMs = ClampMinSpeech(interruptionMinSpeechMs ?? 300),
            InterruptionSensitivity = ClampSensitivity(interruptionSensitivity ?? 1.0),
            ResponseGain = ClampGain(responseGain ?? 1.0)
        };
        channel.VoiceLlmBindings.Add(binding);
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        // Only LlmBindingsChanged fires here; ChannelsChanged does not, even though the channel
        // record was saved.
        LlmBindingsChanged?.Invoke();
        return (binding, null);
    }
    public async Task<VoiceLlmBinding?> UpdateLlmBindingAsync(
        string channelId, string bindingId, string? participantName, bool? hidden, bool? outputToChannelOnly, string? listenMode, bool? enabled, bool? interruptible = null, int? interruptionMinSpeechMs = null, double? interruptionSensitivity = null,
        double? responseGain = null)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        // Binding ids are looked up within the named channel only. An unknown channel or binding
        // returns null without saving.
        var binding = channel?.VoiceLlmBindings.FirstOrDefault(b => b.Id == bindingId);
        if (channel == null || binding == null)
            return null;
        // As in UpdateChannelAsync, null keeps the current value and a blank participant name is
        // ignored.
        if (!string.IsNullOrWhiteSpace(participantName))
            binding.ParticipantName = participantName.Trim();
        if (hidden.HasValue)
            binding.Hidden = hidden.Value;
        if (outputToChannelOnly.HasValue)
            binding.OutputToChannelOnly = outputToChannelOnly.Value;
        if (listenMode != null)
            binding.ListenMode = LlmListenModes.Normalize(listenMode);
        if (enabled.HasValue)
            binding.Enabled = enabled.Value;
        if (interruptible.HasValue)
            binding.Interruptible = interruptible.Value;
        if (interruptionMinSpeechMs.HasValue)
            binding.InterruptionMinSpeechMs = ClampMinSpeech(interruptionMinSpeechMs.Value);
        if (interruptionSensitivity.HasValue)
            binding.InterruptionSensitivity = ClampSensitivity(interruptionSensitivity.Value);
        if (responseGain.HasValue)
            binding.ResponseGain = ClampGain(responseGain.Value);
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        LlmBindingsChanged?.Invoke();
        return binding;
    }

    /// <summary>
    /// Ranges are 40 to 2000 ms and a sensitivity of 0.25 to 4.0: 5000 ms becomes 2000 and 0.1
    /// becomes 0.25.
    /// </summary>
    private static int ClampMinSpeech(int ms) => Math.Clamp(ms, 40, 2000);
    private static double ClampSensitivity(double s) => Math.Clamp(s, 0.25, 4.0);
    private static double ClampGain(double g) => IntercomLlmBridge.ClampResponseGain(g);

    /// <summary>Detach an LLM voice client from a channel.</summary>
    public async Task<bool> RemoveLlmBindingAsync(string channelId, string bindingId)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        if (channel == null)
            return false;
        // RemoveAll returns the number removed, so an unknown binding id gives false and nothing
        // is saved.
        if (channel.VoiceLlmBindings.RemoveAll(b => b.Id == bindingId) == 0)
            return false;
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        LlmBindingsChanged?.Invoke();
        return true;
    }

    /// <summary>Find the channel + binding an LLM client belongs to.</summary>
    public async Task<(IntercomChannel Channel, VoiceLlmBinding Binding)?> FindLlmBindingAsync(string bindingId)
    {
        // Channels are scanned in repository order and the first binding with the id is returned.
        // The default of a nullable tuple is null when none matches.
        foreach (var channel in await _channelRepo.GetAllAsync())
        {
            var binding = channel.VoiceLlmBindings.FirstOrDefault(b => b.Id == bindingId);
            if (binding != null)
                return (channel, binding);
        }
        return default;
    }

    public async Task<(IntercomChannelSourceMember? Member, string? Error)> AddSourceMemberAsync(
        string channelId, string sourceId, bool includeAudio, bool includeVideo, float defaultVolume,
        bool enabled = true)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        if (channel == null)
            return (null, "Channel not found");
        if (string.IsNullOrWhiteSpace(sourceId))
            return (null, "sourceId is required");
        // Video is stored as included only when the channel allows video, so asking for video on
        // an audio-only channel quietly stores false. Volume goes through
        // IntercomLinearGain.Clamp.
        var member = new IntercomChannelSourceMember
        {
            SourceId = sourceId.Trim(),
            IncludeAudio = includeAudio,
            IncludeVideo = includeVideo && channel.AllowVideo,
            DefaultVolume = IntercomLinearGain.Clamp(defaultVolume),
            Enabled = enabled
        };
        channel.SourceMembers.Add(member);
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        ChannelsChanged?.Invoke();
        // Not awaited, like the call in CreateChannelAsync.
        _ = EnsureSidecarAsync();
        return (member, null);
    }

    public async Task<IntercomChannelSourceMember?> UpdateSourceMemberAsync(
        string channelId, string memberId,
        bool? includeAudio, bool? includeVideo, float? defaultVolume, bool? enabled)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        var member = channel?.SourceMembers.FirstOrDefault(m => m.Id == memberId);
        if (channel == null || member == null)
            return null;
        if (includeAudio.HasValue)
            member.IncludeAudio = includeAudio.Value;
        // The same video gating as on add is applied against the channel's current AllowVideo.
        if (includeVideo.HasValue)
            member.IncludeVideo = includeVideo.Value && channel.AllowVideo;
        if (defaultVolume.HasValue)
            member.DefaultVolume = IntercomLinearGain.Clamp(defaultVolume.Value);
        if (enabled.HasValue)
            member.Enabled = enabled.Value;
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        ChannelsChanged?.Invoke();
        return member;
    }

    public async Task<bool> RemoveSourceMemberAsync(string channelId, string memberId)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        if (channel == null)
            return false;
        if (channel.SourceMembers.RemoveAll(m => m.Id == memberId) == 0)
            return false;
        channel.UpdatedAt = DateTime.UtcNow;
        await _channelRepo.SaveAsync(channel);
        ChannelsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Matching ignores case, so "Music" becomes "music". Null and every unknown value map to
    /// "voice".
    /// </summary>
    private static string NormalizeQuality(string? quality) => quality?.ToLowerInvariant() switch
    {
        "music" => "music",
        "broadcast" => "broadcast",
        _ => "voice"
    };

    public async Task<IReadOnlyList<IntercomRoute>> GetRoutesAsync()
    {
        var all = await _routeRepo.GetAllAsync();
        return all.OrderBy(r => r.CreatedAt).ToList();
    }

    public Task<IntercomRoute?> GetRouteAsync(string id) => _routeRepo.GetAsync(id);

    public async Task<(IntercomRoute? route, string? error)> CreateRouteAsync(string channelId, string direction,
        string ioId, string? name, float gain, bool enabled)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        if (channel == null)
            return (null, "Channel not found");
        // Lower-cased before validation, so "IN" is accepted and stored as "in". The io id is
        // stored without checking.
        direction = direction.ToLowerInvariant();
        if (direction is not ("in" or "out"))
            return (null, "Direction must be 'in' or 'out'");

        var route = new IntercomRoute
        {
            ChannelId = channelId,
            Direction = direction,
            IoId = ioId,
            Name = name ?? "",
            Gain = Math.Clamp(gain, 0f, 4f),
            Enabled = enabled
        };
        await _routeRepo.SaveAsync(route);
        RoutesChanged?.Invoke();
        return (route, null);
    }

    public async Task<IntercomRoute?> SetRouteAsync(string id, bool? enabled, float? gain)
    {
        var route = await _routeRepo.GetAsync(id);
        if (route == null)
            return null;
        if (enabled.HasValue)
            route.Enabled = enabled.Value;
        // The same 0–4 clamp as on create.
        if (gain.HasValue)
            route.Gain = Math.Clamp(gain.Value, 0f, 4f);
        await _routeRepo.SaveAsync(route);
        RoutesChanged?.Invoke();
        return route;
    }

    public async Task<bool> DeleteRouteAsync(string id)
    {
        var route = await _routeRepo.GetAsync(id);
        if (route == null)
            return false;
        await _routeRepo.DeleteAsync(id);
        RoutesChanged?.Invoke();
        return true;
    }

    public async Task<(JoinResult? result, string? error, int statusCode)> JoinChannelAsync(
        string channelId, string? authenticatedUsername, string? requestedDisplayName, string? existingIdentity,
        string requestHost, bool listenOnly = false, string? authenticatedRole = null, bool forceGuest = false,
        bool? allowTalk = null, CancellationToken ct = default)
    {
        var channel = await _channelRepo.GetAsync(channelId);
        if (channel == null)
            return (null, "Channel not found", 404);

        // A blank username or the literal "anonymous" counts as unauthenticated, and forceGuest
        // makes every caller a guest.
        var isAuthenticated = !forceGuest && !string.IsNullOrWhiteSpace(authenticatedUsername) && authenticatedUsername != "anonymous";

        // Channel/stage auth enforcement
        if (!forceGuest && channel.Security.RequireAuth)
        {
            if (!isAuthenticated)
                return (null, "Authentication required to join this channel", 401);

            var allowedRoles = channel.Security.AllowedRoles;
            if (allowedRoles.Count > 0 && authenticatedRole != "super-admin")
            {
                var roleAllowed = allowedRoles.Contains(authenticatedRole ?? "", StringComparer.OrdinalIgnoreCase);
                if (!roleAllowed)
                    return (null, "Your role is not allowed to join this channel", 403);
            }
        }
        // Tries to bring up the sidecar before resolving, then checks status again and answers 503
        // with the manager's own message if it still isn't running or starting.
        if (ActiveManager.Status is not LiveKitStatus.Running and not LiveKitStatus.Starting)
            await EnsureSidecarAsync(ct);

        // Resolved once, so the manager, token service, port and tenant used below all come from
        // the same server.
        var activeRtc = ResolveActiveWebRtcServer();
        var activeManager = activeRtc?.Manager ?? _liveKit;
        var activeTokens = activeRtc?.Tokens ?? _tokens;
        var activePort = activeRtc?.HttpPort ?? _settings.LiveKitPort;

        if (activeManager.Status is not LiveKitStatus.Running and not LiveKitStatus.Starting)
            return (null, activeManager.StatusMessage ?? "Can't connect — the media server is not running", 503);

        string identity, display;
        // Authenticated users get "user:" plus the username, with the username as display name
        // when none is requested.
        if (isAuthenticated)
        {
            identity = "user:" + authenticatedUsername;
            display = string.IsNullOrWhiteSpace(requestedDisplayName) ? authenticatedUsername! : requestedDisplayName.Trim();
        }
        else
        {
            // Guest — a returning guest offers its existing identity back so a
            // reconnect (page reload, sleep wake-up) keeps the same LiveKit
            // identity instead of minting a fresh one and showing up twice.
            identity = existingIdentity != null && existingIdentity.StartsWith("guest:", StringComparison.Ordinal)
                ? existingIdentity
                : "guest:" + Guid.NewGuid().ToString("N")[..8];
            // New guest identities are "guest:" plus the first 8 hex digits of a GUID in "N"
            // format.
            display = string.IsNullOrWhiteSpace(requestedDisplayName) ? "Guest" : requestedDisplayName.Trim();
        }
        // allowTalk overrides listenOnly when given: listenOnly true with allowTalk true still
        // yields talk grants. Talkers get station grants, with video following the channel, and
        // everyone else gets listener grants.
        var canTalk = allowTalk ?? !listenOnly;
        var roomName = IntercomRoomNames.Channel(activeRtc?.Credentials.TenantId ?? Credentials.TenantId, channelId);
        var grants = canTalk
            ? LiveKitGrantOptions.Station(channel.AllowVideo)
            : LiveKitGrantOptions.Listener();
        var token = activeTokens.GenerateToken(
            identity, roomName, grants, display,
            ttl: TimeSpan.FromHours(Math.Clamp(_settings.TokenTtlHours, 1, 720)));

        var (maxBitrate, stereo, dtx, red, voiceProcessing) = IntercomQuality.Map(channel.Quality);
        var rtcUrl = BuildRtcUrl(requestHost, activePort);

        var result = new JoinResult(
            RtcUrl: rtcUrl,
            RtcToken: token,
            RoomName: roomName,
            Identity: identity,
            DisplayName: display,
            Quality: channel.Quality,
            MaxBitrate: maxBitrate,
            Stereo: stereo,
            Dtx: dtx,
            Red: red,
            VoiceProcessing: voiceProcessing,
            DirectRtcUrls: BuildDirectRtcUrls(activePort),
            AllowVideo: channel.AllowVideo,
            ChannelName: channel.Name);
        return (result, null, 200);
    }

    /// <summary>
    /// The RTC signal URL handed to a joining client — built from the
    /// configured external host (or else the request's host, falling back to
    /// loopback) and the given or active server HTTP port.
    /// </summary>
    public string BuildRtcUrl(string requestHost, int? port = null)
    {
        var host = string.IsNullOrWhiteSpace(_settings.ExternalHost)
            ? StripPort(requestHost) ?? "127.0.0.1"
            : _settings.ExternalHost.Trim();
        if (IsLoopbackHost(host) && !string.IsNullOrWhiteSpace(_settings.ExternalHost))
            host = _settings.ExternalHost.Trim();
        return $"ws://{host}:{port ?? ActivePort}";
    }

    /// <summary>
    /// Loopback signal URL on the given port, or the active server's port.
    /// </summary>
    public string BuildLoopbackRtcUrl(int? port = null)
        => $"ws://127.0.0.1:{port ?? ActivePort}";

    /// <summary>
    /// Direct signal URLs the client can race: the configured ExternalHost
    /// first, then the IPv4 addresses of every up, non-loopback interface.
    /// Optional <paramref name="port"/> substitutes for the active one.
    /// </summary>
    public IReadOnlyList<string> BuildDirectRtcUrls(int? port = null)
    {
        // The port is resolved once, so every URL in the list uses the same one.
        port ??= ActivePort;
        var hosts = new List<string>();
        // Strips any port and skips blank or loopback hosts and case-insensitive duplicates, so an
        // interface address equal to ExternalHost is listed only once.
        void AddHost(string? h)
        {
            h = StripPort(h)?.Trim();
            if (string.IsNullOrWhiteSpace(h) || IsLoopbackHost(h))
                return;
            if (hosts.Any(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase)))
                return;
            hosts.Add(h);
        }
        // ExternalHost first: it is the configured canonical address for this
        // deployment and, on multi-homed hosts, may not be the "first"
        // non-loopback interface.
        AddHost(_settings.ExternalHost);
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 unicast addresses are offered. The list can be empty when
                    // ExternalHost is unset and no suitable interface is up.
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                    AddHost(addr.Address.ToString());
                }
            }
        }
        catch
        {
            // Interface enumeration can fail on restricted hosts; the configured
            // ExternalHost (added first) still covers the common path.
        }
        return hosts.Select(h => $"ws://{h}:{port}").ToList();
    }

    private static bool IsLoopbackHost(string host)
    {
        host = host.Trim().Trim('[', ']');
        return host is "localhost" or "127.0.0.1" or "::1" or "0.0.0.0" || host.StartsWith("127.", StringComparison.Ordinal);
    }

    private static string? StripPort(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return null;
        host = host.Trim();
        // A bracketed IPv6 host keeps its brackets: "[fe80::1]:7880" becomes "[fe80::1]".
        // Otherwise everything from the first colon is cut, so "host:80" becomes "host"; a colon
        // at index 0 leaves the string as it is.
        if (host.StartsWith('['))
        {
            var end = host.IndexOf(']');
            return end > 0 ? host[..(end + 1)] : host;
        }
        var colon = host.IndexOf(':');
        return colon > 0 ? host[..colon] : host;
    }

    /// <summary>
    /// Muting revokes publish permission and unmuting restores it. Room names are built from the
    /// active credentials' tenant.
    /// </summary>
    public Task<bool> MuteParticipantAsync(string channelId, string identity, bool muted, CancellationToken ct = default)
        => ActiveRoomService.SetPublishPermissionAsync(IntercomRoomNames.Channel(TenantId, channelId), identity, canPublish: !muted, ct);

    public Task<bool> KickParticipantAsync(string channelId, string identity, CancellationToken ct = default)
        => ActiveRoomService.RemoveParticipantAsync(IntercomRoomNames.Channel(TenantId, channelId), identity, ct);

    /// <summary>
    /// Kick by full LiveKit room name.
    /// </summary>
    public async Task<bool> RemoveRoomParticipantAsync(string roomName, string identity, CancellationToken ct = default)
    {
        // Blank arguments and any exception from the room service return false instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(roomName) || string.IsNullOrWhiteSpace(identity))
            return false;
        try
        {
            return await ActiveRoomService.RemoveParticipantAsync(roomName, identity, ct);
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<LiveKitRoomServiceClient.ParticipantInfo>> GetParticipantsAsync(string channelId, CancellationToken ct = default)
    {
        // monitor: identities are filtered out so that bridge monitors aren't shown as
        // participants. Unlike ListRoomParticipantsAsync, a failing listing is not caught here.
        if (ActiveManager.Status is not LiveKitStatus.Running and not LiveKitStatus.Starting)
            return Array.Empty<LiveKitRoomServiceClient.ParticipantInfo>();
        var all = await ActiveRoomService.ListParticipantsAsync(IntercomRoomNames.Channel(TenantId, channelId), ct);
        return all.Where(p => !p.Identity.StartsWith("monitor:", StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// Lists the participants of a room by its full LiveKit room name.
    /// Returns empty when the SFU is not running, roomName is null/blank,
    /// or the listing fails.
    /// </summary>
    public async Task<IReadOnlyList<LiveKitRoomServiceClient.ParticipantInfo>> ListRoomParticipantsAsync(string? roomName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(roomName))
            return Array.Empty<LiveKitRoomServiceClient.ParticipantInfo>();
        if (ActiveManager.Status is not LiveKitStatus.Running and not LiveKitStatus.Starting)
            return Array.Empty<LiveKitRoomServiceClient.ParticipantInfo>();
        try
        {
            return await ActiveRoomService.ListParticipantsAsync(roomName, ct);
        }
        catch
        {
            return Array.Empty<LiveKitRoomServiceClient.ParticipantInfo>();
        }
    }

    /// <summary>
    /// Snapshot of human-participant counts per active channel, keyed by
    /// channel id. Excludes the relay's `monitor:*` participants so an idle
    /// listen-only bridge doesn't read as a live audience. Returns an empty
    /// dictionary if the LiveKit server isn't running.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> GetActiveChannelCountsAsync(CancellationToken ct = default)
    {
        if (ActiveManager.Status is not LiveKitStatus.Running and not LiveKitStatus.Starting)
            return new Dictionary<string, int>();

        // The room client is captured once, so every listing in the loop goes to the same server.
        var roomService = ActiveRoomService;
        var rooms = await roomService.ListRoomsAsync(ct);
        var result = new Dictionary<string, int>();
        foreach (var room in rooms)
        {
            // Rooms whose names don't map to a channel of this tenant are skipped. A room with
            // only monitor participants still appears, with a count of 0, and each room costs one
            // extra listing call.
            var channelId = IntercomRoomNames.ChannelIdFromRoom(TenantId, room.Name);
            if (channelId == null)
                continue;
            var participants = await roomService.ListParticipantsAsync(room.Name, ct);
            result[channelId] = participants.Count(p => !p.Identity.StartsWith("monitor:", StringComparison.Ordinal));
        }
        return result;
    }

    /// <summary>
    /// The trailing members are optional, so positional construction may stop after
    /// VoiceProcessing.
    /// </summary>
    public record JoinResult(string RtcUrl, string RtcToken, string RoomName, string Identity, string DisplayName,
        string Quality, int MaxBitrate, bool Stereo, bool Dtx, bool Red, bool VoiceProcessing,
        IReadOnlyList<string>? DirectRtcUrls = null,
        bool AllowVideo = false,
        string? ChannelName = null);

    public object GetStatusSnapshot()
    {
        // Resolved once, so the reported status, port and endpoint id describe the same server.
        var activeRtc = ResolveActiveWebRtcServer();
        var manager = activeRtc?.Manager ?? _liveKit;
        return new
        {
            enabled = IsEnabled,
            status = manager.Status.ToString(),
            message = manager.StatusMessage,
            pid = manager.ProcessId,
            port = activeRtc?.HttpPort ?? _settings.LiveKitPort,
            tcpPort = manager.TcpPort,
            startedAt = manager.StartedAt,
            activeWebRtcEndpointId = activeRtc?.Id,
            realtime = TelreLia.Core.Intercom.RtcLinkCounters.Current.Snapshot()
        };
    }
}
