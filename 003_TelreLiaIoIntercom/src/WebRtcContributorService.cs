/*
 * Runs WebRTC contribution: a device publishes into its own LiveKit room, and optionally an NDI
 * egress endpoint is created to carry that room onto the show network; built-in test generators
 * publish the same way. StartSessionAsync builds a new session, or hands a reconnect to
 * RefreshSessionAsync, and in either case mints a publish token plus listener joins resolved
 * against ListSourcesAsync. StopSessionAsync parks the session in an 8-second grace window keyed
 * by identity, and a reclaim cancels it; otherwise TearDownSessionAsync removes the egress and
 * releases the sidecar lease. The three dictionaries and the lease keys "session:{id}" and
 * "test:{id}" are the shared state, and each acquire is paired with a release before
 * StopSidecarIfIdleAsync is asked to stop the sidecar.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Core.Media;
using TelreLia.Core.Storage;
using TelreLia.Io.Media;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Media-node contribution: headset/phone WebRTC → ShowServer → NDI.
/// </summary>
public sealed class WebRtcContributorService
{
    /// <summary>
    /// Single recipe key: GetRecipeAsync creates the record under this id on first read, and
    /// SaveRecipeAsync forces every saved recipe onto it, so only one recipe record is ever used.
    /// </summary>
    public const string RecipeId = "default";

    private readonly IntercomService _intercom;
    private readonly LiveKitTokenService _tokens;
    private readonly IEndpointRegistry _registry;
    private readonly IEndpointConfigStore? _configs;
    /// <summary>
    /// Resolved on each use and may yield null; with no lifecycle service, egress creation returns
    /// an error string and egress removal is skipped.
    /// </summary>
    private readonly Func<IEndpointLifecycleService?>? _lifecycle;
    /// <summary>
    /// Only used to stamp AssignedNodeId on newly created egress configs; null leaves the config
    /// unassigned.
    /// </summary>
    private readonly Func<TelreLia.Core.Cluster.IClusterService?>? _cluster;
    private readonly IRepository<WebRtcContributorRecipe> _recipes;
    /// <summary>
    /// Reference holder for the sidecar: sessions acquire "session:{id}" and generators
    /// "test:{id}", released in TearDownSessionAsync and StopTestSourceAsync.
    /// </summary>
    private readonly WebRtcSidecarLease _lease;
    private readonly ILogger<WebRtcContributorService> _logger;
    /// <summary>
    /// Live contribute sessions keyed by session id; an entry is removed as soon as a stop begins,
    /// before any grace wait.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContributeSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Running test generators keyed by their "gen-…" id.
    /// </summary>
    private readonly ConcurrentDictionary<string, TestPublisher> _tests = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending disconnect windows keyed by identity, not session id, so a reconnect that knows only
    /// its identity can find and cancel the teardown.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _hangupGrace =
        new(StringComparer.Ordinal);

    public WebRtcContributorService(
        IntercomService intercom,
        LiveKitTokenService tokens,
        IEndpointRegistry registry,
        IRepository<WebRtcContributorRecipe> recipes,
        WebRtcSidecarLease lease,
        ILogger<WebRtcContributorService> logger,
        IEndpointConfigStore? configs = null,
        Func<IEndpointLifecycleService?>? lifecycle = null,
        Func<TelreLia.Core.Cluster.IClusterService?>? cluster = null)
    {
        _intercom = intercom;
        _tokens = tokens;
        _registry = registry;
        _recipes = recipes;
        _lease = lease;
        _logger = logger;
        _configs = configs;
        _lifecycle = lifecycle;
        _cluster = cluster;
    }

    /// <summary>
    /// Snapshot copy; later session changes are not reflected in the returned list.
    /// </summary>
    public IReadOnlyList<ContributeSession> Sessions => _sessions.Values.ToList();

    /// <summary>
    /// Lazily creates and persists the default recipe, so callers always get a non-null recipe.
    /// </summary>
    public async Task<WebRtcContributorRecipe> GetRecipeAsync()
    {
        var recipe = await _recipes.GetAsync(RecipeId);
        if (recipe is not null) return recipe;
        var created = new WebRtcContributorRecipe { Id = RecipeId };
        await _recipes.SaveAsync(created);
        return created;
    }

    /// <summary>
    /// Any incoming Id is overwritten, so saving never creates a second recipe record.
    /// </summary>
    public async Task<WebRtcContributorRecipe> SaveRecipeAsync(WebRtcContributorRecipe recipe)
    {
        recipe.Id = RecipeId;
        recipe.UpdatedAt = DateTime.UtcNow;
        await _recipes.SaveAsync(recipe);
        return recipe;
    }

    /// <summary>
    /// Builds the source list in a fixed order: registry video/NDI ingests, audio ingests, stored
    /// ingest configs not yet registered, contribute sessions, test generators, generator
    /// endpoints, then intercom channels. MintListener takes the first match by id, so this order
    /// decides which entry wins on a duplicate id.
    /// </summary>
    public async Task<IReadOnlyList<WebRtcSourceDto>> ListSourcesAsync(CancellationToken ct = default)
    {
        var recipe = await GetRecipeAsync();
        var list = new List<WebRtcSourceDto>();

        // Authoritative runtime endpoints — these carry real online/publish state the client
        // renders as health, instead of guessing from room names.
        var tenant = _intercom.TenantId;
        // Fallback server id used when no active WebRTC server resolves; the same literal appears
        // wherever a server id is needed.
        var serverId = _intercom.ResolveActiveWebRtcServer()?.Id ?? "webrtc-server-intercom-default";
        foreach (var ing in _registry.GetAll().OfType<WebRtcIngestEndpoint>())
        {
            // Only the "audio" kind is audio-only; "ndi", "rtsp" and any other kind are reported
            // as carrying both media.
            var media = ing.IngestKind == "audio" ? "audio" : "both";
            // Live counts either publishing or an open endpoint; CaptureLive also accepts a recent
            // video frame, RtcLive is publishing alone, and IsIfb marks the source the recipe
            // chose as IFB audio.
            list.Add(new WebRtcSourceDto(
                ing.Id, "ingest", ing.Name, ing.RoomName, ing.WebRtcServerId,
                Live: ing.IsPublishing || ing.IsOpen,
                NdiName: ing.IngestKind == "ndi" ? ing.SourceLabel : null,
                Media: media,
                IsIfb: ing.Id == recipe.IfbAudioSourceId,
                SubKind: ing.IngestKind,
                Ptz: ing.Ptz,
                CaptureLive: ing.IsOpen || ing.HasRecentVideoFrame,
                RtcLive: ing.IsPublishing));
        }

        foreach (var aing in _registry.GetAll().OfType<WebRtcAudioIngestEndpoint>())
        {
            // Audio ingests have no frame check, so CaptureLive falls back to publishing as the
            // second signal.
            list.Add(new WebRtcSourceDto(
                aing.Id, "ingest", aing.Name, aing.RoomName, aing.WebRtcServerId,
                Live: aing.IsPublishing || aing.IsOpen,
                NdiName: null, Media: "audio",
                IsIfb: aing.Id == recipe.IfbAudioSourceId,
                SubKind: "audio", Ptz: null,
                CaptureLive: aing.IsOpen || aing.IsPublishing,
                RtcLive: aing.IsPublishing));
        }

        // Ingest endpoints may have been hot-added through the Stations admin (stored as
        // EndpointConfigs, not registry members), so any that aren't in the registry yet are
        // listed from the stored configs too — otherwise a newly added station never appears
        // as a source until a restart.
        if (_configs is not null)
        {
            // Seeded with every ingest id already listed, so a config whose endpoint is registered
            // is skipped and duplicate config ids are added once.
            var seen = new HashSet<string>(list.Select(s => s.Id), StringComparer.Ordinal);
            foreach (var config in await _configs.LoadAllAsync())
            {
                // Maps the three ingest provider types to a sub-kind; any other provider type
                // yields null and is skipped.
                var wkind = config.ProviderType switch
                {
                    "webrtc-ingest-ndi" => "ndi",
                    "webrtc-ingest-rtsp" => "rtsp",
                    "webrtc-ingest-audio" => "audio",
                    _ => null,
                };
                // seen.Add returns false for an id already present, which is what skips registered
                // or repeated ingests.
                if (wkind is null || !seen.Add(config.Id)) continue;
                config.Properties.TryGetValue("roomName", out var cfgRoom);
                config.Properties.TryGetValue("webrtcServerId", out var cfgServerId);
                // Without a stored roomName the room is derived from the sanitized id, e.g. config
                // id "Cam 1" becomes "Cam-1" before IntercomRoomNames.Source.
                var room = string.IsNullOrWhiteSpace(cfgRoom)
                    ? IntercomRoomNames.Source(tenant, SanitizeId(config.Id))
                    : cfgRoom!;
                // Listed as not live because nothing is running for a config that is not in the
                // registry.
                list.Add(new WebRtcSourceDto(
                    config.Id, "ingest", config.Name, room,
                    string.IsNullOrWhiteSpace(cfgServerId) ? serverId : cfgServerId!,
                    Live: false, NdiName: null,
                    Media: wkind == "audio" ? "audio" : "both",
                    IsIfb: config.Id == recipe.IfbAudioSourceId,
                    SubKind: wkind));
            }
        }

        // Sessions are reported live while they are in the dictionary; StopSessionAsync removes
        // them before its grace wait.
        foreach (var session in _sessions.Values)
        {
            list.Add(new WebRtcSourceDto(
                session.Id, "contribute", session.DisplayName, session.RoomName,
                session.WebRtcServerId, Live: true, NdiName: session.NdiName,
                Media: "both", IsIfb: false, Identity: session.Identity,
                AutoNdi: session.AutoNdi, SubKind: "contribute"));
        }

        // Live follows the Running flag, which RunTestPublisherAsync clears when the publisher
        // fails.
        foreach (var t in _tests.Values)
        {
            list.Add(new WebRtcSourceDto(
                t.Id, "generator", t.Name, t.RoomName, serverId,
                Live: t.Running, NdiName: null,
                Media: t.Kind == "audio" ? "audio" : "video",
                IsIfb: t.Id == recipe.IfbAudioSourceId,
                Identity: t.Identity,
                SubKind: t.Kind));
        }

        // Test generator endpoints from the registry.
        foreach (var ep in _registry.GetAll())
        {
            // Only these three provider types count as generators; all other registry endpoints
            // are skipped here.
            var ptype = ep.ProviderType;
            bool isGen = ptype is "test-video-gen" or "test-audio-gen" or "test-data-gen";
            if (!isGen) continue;
            // Kind by substring: "test-audio-gen" gives audio, "test-data-gen" gives data, and
            // "test-video-gen" falls through to video.
            var genKind = ptype.Contains("audio", StringComparison.OrdinalIgnoreCase) ? "audio"
                : ptype.Contains("data", StringComparison.OrdinalIgnoreCase) ? "data" : "video";
            list.Add(new WebRtcSourceDto(
                ep.Id, "generator", ep.Name, IntercomRoomNames.Source(tenant, SanitizeId(ep.Id)),
                serverId, Live: ep.IsOpen, NdiName: null,
                Media: genKind,
                IsIfb: ep.Id == recipe.IfbAudioSourceId,
                SubKind: ptype));
        }

        // Each intercom channel is exposed as an always-live audio source in its channel room, so
        // it can be picked as a return feed.
        foreach (var channel in await _intercom.GetChannelsAsync())
        {
            list.Add(new WebRtcSourceDto(
                channel.Id, "intercom", channel.Name,
                IntercomRoomNames.Channel(tenant, channel.Id), serverId,
                Live: true, NdiName: null, Media: "audio",
                IsIfb: channel.Id == recipe.IfbAudioSourceId,
                SubKind: "intercom"));
        }

        return list;
    }

    public async Task<ContributeSessionResult> StartSessionAsync(
        StartContributeRequest req,
        string requestHost,
        CancellationToken ct = default)
    {
        var recipe = await GetRecipeAsync();
        // Display name fallback: trimmed DisplayName, else trimmed DeviceName, else "iPhone".
        var display = string.IsNullOrWhiteSpace(req.DisplayName)
            ? (string.IsNullOrWhiteSpace(req.DeviceName) ? "iPhone" : req.DeviceName!.Trim()!)
            : req.DisplayName!.Trim();
        var identity = ContributeIdentity.Normalize(req.Identity, req.DeviceName);
        var keyed = req.Alpha == true;
        var mediaNode = ContributeIdentity.IsMediaNode(identity, req.DeviceName);
        // A stable slot decides below whether the session id is derived from the identity or
        // random.
        var stableSlot = ContributeIdentity.IsStableSlot(identity, req.DeviceName);

        // Reconnect: the client keeps an identity and reclaims its slot (phone sleep, network
        // blip). Dedupe by identity, then by the deterministic session id for stable slots so a
        // retry/reload always hits the same room instead of stacking a duplicate publisher.
        var existing = _sessions.Values.FirstOrDefault(s =>
            string.Equals(s.Identity, identity, StringComparison.Ordinal));
        // First dedupe: an active session already using this identity is refreshed instead of
        // duplicated.
        if (existing is not null)
            return await RefreshSessionAsync(existing, display, identity, keyed, req, requestHost, mediaNode, ct).ConfigureAwait(false);

        // Slot sessions get a deterministic id from the identity; others take the first 12 of the
        // 32 hex digits of a new GUID.
        var sessionId = stableSlot
            ? ContributeIdentity.SessionKey(identity)
            : Guid.NewGuid().ToString("N")[..12];
        // Second dedupe: a slot session id can already exist under a different identity string,
        // and it is refreshed too.
        if (_sessions.TryGetValue(sessionId, out var byId))
            return await RefreshSessionAsync(byId, display, identity, keyed, req, requestHost, mediaNode, ct).ConfigureAwait(false);

        // Slot ids may use 64 characters of the room-name segment, others 40; a 12-character
        // random id is never truncated.
        var room = IntercomRoomNames.Source(_intercom.TenantId, SanitizeId(sessionId, stableSlot ? 64 : 40));
        var serverNode = _intercom.ResolveActiveWebRtcServer();
        var tokens = serverNode?.Tokens ?? _tokens;
        // A dedicated server uses its own HTTP port; a shared manager or no server falls back to
        // the configured LiveKit port, since the property pattern is false for null.
        var port = serverNode is { IsSharedManager: false } ? serverNode.HttpPort : _intercom.Settings.LiveKitPort;
        var serverId = serverNode?.Id ?? "webrtc-server-intercom-default";

        var autoNdi = req.AutoNdi ?? recipe.AutoNdi;

        // Cancelling the grace source wakes a pending StopSessionAsync for this identity, which
        // then decides whether the old session is torn down.
        if (_hangupGrace.TryRemove(identity, out var graceCts))
        {
            try { graceCts.Cancel(); } catch { }
            graceCts.Dispose();
        }

        // The lease is taken before the sidecar is ensured, so an idle check during startup sees
        // this session as a user.
        _lease.Acquire($"session:{sessionId}");
        var sidecarReady = await _intercom.EnsureSidecarAsync(ct);

        // TTL is clamped to 1–720 hours: a setting of 0 gives 1 hour, 1000 gives 720 hours.
        var ttl = TimeSpan.FromHours(Math.Clamp(_intercom.Settings.TokenTtlHours, 1, 720));
        // Participant attributes marking this publisher as a contribute device; the medianode and
        // alpha flags are added only when true.
        var metadata = new Dictionary<string, string>
        {
            ["bps.contribute"] = "1",
            ["bps.device"] = req.DeviceName ?? "",
            ["bps.displayName"] = display,
        };
        if (mediaNode)
            metadata["bps.medianode"] = "1";
        if (req.Alpha == true)
            metadata["bps.alpha"] = "1";
        // Publish token for the device itself, using the station grant with video allowed.
        var publishToken = tokens.GenerateToken(
            identity, room, LiveKitGrantOptions.Station(allowVideo: true),
            name: display, ttl: ttl, attributes: metadata);

        // Source snapshot used only to resolve the return source ids to rooms.
        var sources = await ListSourcesAsync(ct);
        var rtcUrl = _intercom.BuildRtcUrl(requestHost, port);
        var direct = _intercom.BuildDirectRtcUrls(port);

        // Null when no return video id is given or the id is not among the sources.
        var returnVideo = MintListener(tokens, rtcUrl, direct, req.ReturnVideoSourceId, identity, role: "return-video", sources);
        WebRtcJoinDto? returnAudio = null;
        // A distinct audio source gets its own listener join; the same id as video reuses the
        // video join, so one listener serves both.
        if (!string.IsNullOrWhiteSpace(req.ReturnAudioSourceId)
            && !string.Equals(req.ReturnAudioSourceId, req.ReturnVideoSourceId, StringComparison.Ordinal))
        {
            returnAudio = MintListener(tokens, rtcUrl, direct, req.ReturnAudioSourceId, identity, role: "return-audio", sources);
        }
        else if (!string.IsNullOrWhiteSpace(req.ReturnAudioSourceId))
        {
            returnAudio = returnVideo;
        }

        string? egressEndpointId = null;
        string? egressError = null;
        // NDI name defaults to the display name when the request gives none.
        var ndiName = !string.IsNullOrWhiteSpace(req.NdiName) ? req.NdiName!.Trim() : display;
        // Distinct router key (no HTTP reload cycle) — reusing the session id collided with NDI egresses.
        var egressKey = !string.IsNullOrWhiteSpace(req.NdiEgressKey) ? req.NdiEgressKey!.Trim() : sessionId;
        // A reserved NDI name is recorded as an error rather than thrown, so the contribute
        // session still starts without an egress.
        if (autoNdi)
        {
            if (RemoteBrowserAutoNdi.IsReserved(ndiName))
            {
                egressError = $"NDI name '{ndiName}' is reserved for a stored mix.";
            }
            else
            {
                (egressEndpointId, egressError) = await TryStartNdiEgressAsync(
                    egressKey, ndiName, room, serverId, req.Alpha == true, ct);
            }
        }

        // NdiName is kept only when auto-NDI is on; EgressError carries any reason the egress did
        // not start.
        var session = new ContributeSession
        {
            Id = sessionId,
            DisplayName = display,
            Identity = identity,
            RoomName = room,
            WebRtcServerId = serverId,
            AutoNdi = autoNdi,
            NdiName = autoNdi ? ndiName : null,
            EgressEndpointId = egressEndpointId,
            EgressError = egressError,
            ReturnVideoSourceId = req.ReturnVideoSourceId,
            ReturnAudioSourceId = req.ReturnAudioSourceId,
            StartedAt = DateTime.UtcNow,
            Alpha = req.Alpha == true,
            DeviceName = req.DeviceName,
        };
        // Added only after the egress attempt, so the session becomes visible to ListSourcesAsync
        // and dedupe at this point.
        _sessions[sessionId] = session;

        // The result carries sidecarReady, the publish token and return joins together, so a
        // caller can join even when the egress failed.
        return new ContributeSessionResult(
            sessionId, display, identity, room, rtcUrl, publishToken, direct,
            sidecarReady, autoNdi, session.NdiName, egressEndpointId,
            returnVideo, returnAudio, "contribute", Alpha: req.Alpha == true, EgressError: egressError);
    }

    /// <summary>Reconnect path: cancel any disconnect tear-down, refresh the publish token and
    /// return-media tokens, and restart an NDI egress the teardown removed.</summary>
    private async Task<ContributeSessionResult> RefreshSessionAsync(
        ContributeSession session,
        string display,
        string identity,
        bool keyed,
        StartContributeRequest req,
        string requestHost,
        bool mediaNode,
        CancellationToken ct)
    {
        var recipe = await GetRecipeAsync();
        var serverNode = _intercom.ResolveActiveWebRtcServer();
        var tokens = serverNode?.Tokens ?? _tokens;
        var port = serverNode is { IsSharedManager: false } ? serverNode.HttpPort : _intercom.Settings.LiveKitPort;
        var serverId = serverNode?.Id ?? "webrtc-server-intercom-default";

        // AutoNdi is recomputed from the request or recipe on every reconnect.
        var autoNdi = req.AutoNdi ?? recipe.AutoNdi;

        // The room is kept from the existing session so the device rejoins the same room it
        // published to.
        var room = session.RoomName;
        // Restart when AutoNdi toggles, alpha changes, or auto-NDI is wanted with no egress
        // recorded. Example: stored Alpha false with an egress id, request Alpha true → restart. A
        // new NdiName alone does not trigger one.
        var ndiNeedsRestart = session.AutoNdi != autoNdi || session.Alpha != (req.Alpha == true)
            || (autoNdi && string.IsNullOrWhiteSpace(session.EgressEndpointId));
        // These updates must come after ndiNeedsRestart, which compares against the stored Alpha
        // before it is overwritten.
        session.DisplayName = display;
        session.Alpha = req.Alpha == true;

        // Reclaim — undo any pending disconnect tear-down.
        if (_hangupGrace.TryRemove(identity, out var graceCts))
        {
            try { graceCts.Cancel(); } catch { }
            graceCts.Dispose();
        }

        // No lease is acquired here; the existing session still holds the one taken when it
        // started.
        var sidecarReady = await _intercom.EnsureSidecarAsync(ct);
        var ttl = TimeSpan.FromHours(Math.Clamp(_intercom.Settings.TokenTtlHours, 1, 720));
        var metadata = new Dictionary<string, string>
        {
            ["bps.contribute"] = "1",
            ["bps.device"] = req.DeviceName ?? session.DeviceName ?? "",
            ["bps.displayName"] = display,
        };
        if (mediaNode)
            metadata["bps.medianode"] = "1";
        if (req.Alpha == true)
            metadata["bps.alpha"] = "1";
        var publishToken = tokens.GenerateToken(
            identity, room, LiveKitGrantOptions.Station(allowVideo: true),
            name: display, ttl: ttl, attributes: metadata);

        var sources = await ListSourcesAsync(ct);
        var rtcUrl = _intercom.BuildRtcUrl(requestHost, port);
        var direct = _intercom.BuildDirectRtcUrls(port);
        var returnVideo = MintListener(tokens, rtcUrl, direct, req.ReturnVideoSourceId, identity, role: "return-video", sources);
        WebRtcJoinDto? returnAudio = null;
        if (!string.IsNullOrWhiteSpace(req.ReturnAudioSourceId)
            && !string.Equals(req.ReturnAudioSourceId, req.ReturnVideoSourceId, StringComparison.Ordinal))
        {
            returnAudio = MintListener(tokens, rtcUrl, direct, req.ReturnAudioSourceId, identity, role: "return-audio", sources);
        }
        else if (!string.IsNullOrWhiteSpace(req.ReturnAudioSourceId))
        {
            returnAudio = returnVideo;
        }

        // NDI egress: cancel-on-disconnect removed it when the device dropped. Restart now so the
        // show feed is back before the client re-reports — ordering matters; convergence waits.
        session.AutoNdi = autoNdi;
        if (ndiNeedsRestart)
        {
            // The previous egress is removed and its config deleted first; failures are only
            // logged at debug level and the id is cleared regardless.
            if (!string.IsNullOrWhiteSpace(session.EgressEndpointId))
            {
                try
                {
                    await (_lifecycle?.Invoke()?.RemoveEndpointAsync(session.EgressEndpointId!, ct) ?? Task.CompletedTask);
                    if (_configs is not null)
                        await _configs.DeleteAsync(session.EgressEndpointId!);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "NDI egress refresh for session {Id}", session.Id);
                }

                session.EgressEndpointId = null;
            }

            if (autoNdi)
            {
                // Name precedence: request NdiName, then the session's previous NdiName, then the
                // display name.
                var name = !string.IsNullOrWhiteSpace(req.NdiName)
                    ? req.NdiName!.Trim()
                    : string.IsNullOrWhiteSpace(session.NdiName) ? display : session.NdiName!;
                session.NdiName = name;
                // Without an explicit key the session id is used, matching what StartSessionAsync
                // used, so the egress id stays "webrtc-egress-ndi-{sanitized session id}".
                var key = !string.IsNullOrWhiteSpace(req.NdiEgressKey) ? req.NdiEgressKey!.Trim() : session.Id;
                if (RemoteBrowserAutoNdi.IsReserved(name))
                {
                    session.EgressEndpointId = null;
                    session.EgressError = $"NDI name '{name}' is reserved for a stored mix.";
                }
                else
                {
                    (var egressId, var ndiErr) = await TryStartNdiEgressAsync(
                        key, name, room, serverId, req.Alpha == true, ct);
                    session.EgressEndpointId = egressId;
                    session.EgressError = ndiErr;
                }
            }
            else
            {
                // Auto-NDI turned off: the name is cleared along with the egress removed above.
                session.NdiName = null;
            }
        }

        // Return ids are replaced unconditionally, including with null when the reconnect omits
        // them.
        session.ReturnVideoSourceId = req.ReturnVideoSourceId;
        session.ReturnAudioSourceId = req.ReturnAudioSourceId;

        return new ContributeSessionResult(
            session.Id, display, identity, room, rtcUrl, publishToken, direct, sidecarReady,
            session.AutoNdi, session.NdiName, session.EgressEndpointId,
            returnVideo, returnAudio, "contribute", Alpha: req.Alpha == true, EgressError: session.EgressError);
    }

    /// <summary>The client disconnected: keep the slot + NDI egress through the reconnect grace
    /// window (signal flap, app backgrounded) so a reclaim can flow straight back into the show.
    /// Tear down after the window if nobody came back.</summary>
    public async Task StopSessionAsync(string sessionId, CancellationToken ct = default)
    {
        // Removing first hides the session from sources and from dedupe, so a reconnect during the
        // window creates a session instead of refreshing this one.
        if (!_sessions.TryRemove(sessionId, out var session)) return;

        var grace = new CancellationTokenSource();
        // Registered under the identity so StartSessionAsync, RefreshSessionAsync or
        // StopSessionNowAsync can cancel it.
        _hangupGrace[session.Identity] = grace;
        try
        {
            // Only the grace token cancels this wait; the caller's ct does not shorten the window.
            await Task.Delay(TimeSpan.FromSeconds(8), grace.Token);
        }
        catch (OperationCanceledException)
        {
            // Reclaimed within the window — the session was re-added under the same identity. A
            // slot identity comes back under the same session id and keeps its egress and lease;
            // any other comes back as a new session, so this one's are torn down.
            if (session.Id == ContributeIdentity.SessionKey(session.Identity)) return;
            // A non-slot reconnect gets a new session id, so this old session's egress and lease
            // are released here, with CancellationToken.None so the caller's token cannot cut the
            // teardown short.
            await TearDownSessionAsync(session, CancellationToken.None);
            return;
        }
        finally
        {
            // Runs on every path, including the early returns in the catch block, so the grace
            // entry and its source never outlive this call.
            _hangupGrace.TryRemove(session.Identity, out _);
            grace.Dispose();
        }

        // Grace expired without a reclaim. Re-check: a reclaim that raced us may have
        // re-added the session under the same id, which is now alive.
        if (_sessions.ContainsKey(sessionId)) return;
        // A slot reclaim after expiry re-adds the same id, which the check above catches;
        // otherwise the egress and lease are released.
        await TearDownSessionAsync(session, ct);
    }

    /// <summary>Immediate close (operator explicit) — no reconnect grace.</summary>
    public async Task StopSessionNowAsync(string sessionId, CancellationToken ct = default)
    {
        // Cancelling a pending grace for this identity also resolves an earlier graceful stop
        // through its catch branch before this teardown runs.
        if (!_sessions.TryRemove(sessionId, out var session)) return;
        if (_hangupGrace.TryRemove(session.Identity, out var graceCts))
        {
            try { graceCts.Cancel(); } catch { }
            graceCts.Dispose();
        }
        await TearDownSessionAsync(session, ct);
    }

    public ContributeSession? GetSession(string id) =>
        _sessions.TryGetValue(id, out var s) ? s : null;

    /// <summary>Built-in generator source: a synthetic video slate or a (loopback) DTMF tone.</summary>
    public async Task<WebRtcSourceDto> StartTestSourceAsync(string kind, string? name, CancellationToken ct = default)
    {
        // Any kind other than "audio" (case-insensitive) becomes video.
        kind = kind.Equals("audio", StringComparison.OrdinalIgnoreCase) ? "audio" : "video";
        // "gen-audio-" and "gen-video-" are both 10 characters, so the 18-character cut keeps 8
        // hex digits of the GUID.
        var id = $"gen-{kind}-{Guid.NewGuid():N}"[..18];
        var display = string.IsNullOrWhiteSpace(name)
            ? (kind == "audio" ? "DTMF Identity" : "Identity Bars")
            : name!.Trim();
        var room = IntercomRoomNames.Source(_intercom.TenantId, SanitizeId(id));
        // Publish under the generator's own id.
        var identity = $"generator:{id}";
        // The lease is taken before the sidecar is ensured and is released by StopTestSourceAsync.
        _lease.Acquire($"test:{id}");
        var sidecarReady = await _intercom.EnsureSidecarAsync(ct);

        var serverNode = _intercom.ResolveActiveWebRtcServer();
        var tokens = serverNode?.Tokens ?? _tokens;
        var port = serverNode is { IsSharedManager: false } ? serverNode.HttpPort : _intercom.Settings.LiveKitPort;
        // Bridge publisher grant with a fixed 6-hour TTL, independent of the configured token TTL.
        var token = tokens.GenerateToken(identity, room, LiveKitGrantOptions.BridgePublisher(),
            name: display, ttl: TimeSpan.FromHours(6), attributes: new Dictionary<string, string>
            {
                ["bps.ingest"] = "1",
                ["bps.generator"] = "1"
            });
        // The generator runs in this process and connects over loopback to the chosen port.
        var rtcUrl = $"ws://127.0.0.1:{port}";
        var runCts = new CancellationTokenSource();
        var pub = new TestPublisher
        {
            Id = id, Kind = kind, Name = display, RoomName = room, Identity = identity,
            Running = sidecarReady, Cts = runCts
        };
        // Registered even when the sidecar is not ready; it then stays not running and no
        // publisher loop starts.
        _tests[id] = pub;
        if (sidecarReady)
            _ = Task.Run(() => RunTestPublisherAsync(pub, rtcUrl, token, runCts.Token), runCts.Token);

        return new WebRtcSourceDto(
            id, "generator", display, room, serverNode?.Id ?? "webrtc-server-intercom-default",
            Live: sidecarReady, NdiName: null,
            Media: kind == "audio" ? "audio" : "video",
            IsIfb: false,
            Identity: identity,
            SubKind: kind);
    }

    public async Task StopTestSourceAsync(string id, CancellationToken ct = default)
    {
        // Cancel the loop, dispose the probe if one connected, then release the lease before
        // asking the sidecar to stop when idle.
        if (!_tests.TryRemove(id, out var pub)) return;
        try { pub.Cts.Cancel(); } catch { }
        if (pub.Probe is IAsyncDisposable d)
            try { await d.DisposeAsync(); } catch { }
        pub.Cts.Dispose();
        _lease.Release($"test:{id}");
        await _intercom.StopSidecarIfIdleAsync(ct);
    }

    // ── internals ────────────────────────────────────────────────────────

    private async Task TearDownSessionAsync(ContributeSession session, CancellationToken ct)
    {
        // Cancel-on-disconnect: closing the phone's WebRTC leg stops the NDI feed it was driving.
        if (!string.IsNullOrWhiteSpace(session.EgressEndpointId))
        {
            try
            {
                // With no lifecycle service the removal is skipped, but the stored config is still
                // deleted.
                await (_lifecycle?.Invoke()?.RemoveEndpointAsync(session.EgressEndpointId, ct)
                       ?? Task.CompletedTask);
                if (_configs is not null)
                    await _configs.DeleteAsync(session.EgressEndpointId!);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "NDI egress teardown for session {Id}", session.Id);
            }
        }

        // The lease is released even when the egress removal failed, so a stuck egress never pins
        // the sidecar.
        _lease.Release($"session:{session.Id}");
        await _intercom.StopSidecarIfIdleAsync(ct);
    }

    /// <summary>True when an NDI egress (other than <paramref name="keepId"/>) already owns this name.</summary>
    private async Task<bool> NdiNameTakenByOtherAsync(string keepId, string ndiName, CancellationToken ct)
    {
        // A registry egress counts as taken when its NdiName or Name matches case-insensitively
        // and its id is not keepId.
        foreach (var ep in _registry.GetAll().OfType<WebRtcNdiEgressEndpoint>())
        {
            if ((string.Equals(ep.NdiName, ndiName, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(ep.Name, ndiName, StringComparison.OrdinalIgnoreCase))
                && !string.Equals(ep.Id, keepId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        if (_configs is null) return false;
        // Stored configs use their ndiName property, or Name when blank. Example: Name "Cam A", no
        // ndiName, request "cam a" → taken unless its id is keepId.
        foreach (var c in await _configs.LoadAllAsync())
        {
            if (!string.Equals(c.ProviderType, "webrtc-egress-ndi", StringComparison.Ordinal)) continue;
            c.Properties.TryGetValue("ndiName", out var existing);
            if (string.Equals(string.IsNullOrWhiteSpace(existing) ? c.Name : existing, ndiName,
                    StringComparison.OrdinalIgnoreCase)
                && !string.Equals(c.Id, keepId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Destroys zombie NDI egresses for this contributor session before reusing the stable id.</summary>
    private async Task DestroySessionLeftoverNdiAsync(
        string keepId,
        string sessionKey,
        IEndpointLifecycleService life,
        CancellationToken ct)
    {
        // Collects ids from both registry and configs into one set so each leftover is removed
        // once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        static void add(string? id, ref HashSet<string> set)
        {
            if (!string.IsNullOrWhiteSpace(id))
                set.Add(id!);
        }

        // A registry egress is a leftover when its contributor session id equals either the raw
        // session key or the prefixed keep id, and it is not keepId itself.
        foreach (var ep in _registry.GetAll().OfType<WebRtcNdiEgressEndpoint>())
        {
            if (string.Equals(ep.Id, keepId, StringComparison.Ordinal)) continue;
            var matchesSession = string.Equals(ep.ContributorSessionId, sessionKey, StringComparison.Ordinal)
                || string.Equals(ep.ContributorSessionId, keepId, StringComparison.Ordinal);
            if (!matchesSession) continue;
            add(ep.Id, ref seen);
        }

        if (_configs is not null)
        {
            // Same match on stored configs via the contributorSessionId property, catching
            // egresses that are configured but not registered.
            foreach (var c in await _configs.LoadAllAsync())
            {
                if (!string.Equals(c.ProviderType, "webrtc-egress-ndi", StringComparison.Ordinal)) continue;
                if (string.Equals(c.Id, keepId, StringComparison.Ordinal)) continue;
                c.Properties.TryGetValue("contributorSessionId", out var owner);
                if (!string.Equals(owner, sessionKey, StringComparison.Ordinal)
                    && !string.Equals(owner, keepId, StringComparison.Ordinal))
                {
                    continue;
                }

                add(c.Id, ref seen);
            }
        }

        // Each removal has its own try/catch, so one failure is logged as a warning and the rest
        // are still removed.
        foreach (var id in seen)
        {
            try
            {
                await life.RemoveEndpointAsync(id, ct).ConfigureAwait(false);
                if (_configs is not null)
                    await _configs.DeleteAsync(id).ConfigureAwait(false);
                _logger.LogInformation(
                    "Removed leftover NDI egress {Id} for session {Session} before {Keep}",
                    id, sessionKey, keepId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not remove leftover NDI egress {Id}", id);
            }
        }
    }

    /// <summary>
    /// Put an existing LiveKit source on the NDI network via an idempotent
    /// <c>webrtc-egress-ndi</c> endpoint (same path the auto-NDI contributor flow uses).
    /// </summary>
    public Task<(string? EndpointId, string? NdiError)> PublishNdiAsync(
        string ndiName,
        string roomName,
        string serverId,
        bool keyed,
        string? sourceId,
        CancellationToken ct,
        string? lostSource = null,
        string? frameFit = null,
        string? frameAnchor = null)
    {
        // The key is built from the source id (up to 40 characters) or, without one, the room name
        // (up to 24), already prefixed so TryStartNdiEgressAsync uses it as is.
        var key = string.IsNullOrWhiteSpace(sourceId)
            ? "webrtc-egress-ndi-" + SanitizeId(roomName, 24)
            : "webrtc-egress-ndi-" + SanitizeId(sourceId, 40);
        // An empty server id falls back to the active server, then to the default literal.
        var sid = !string.IsNullOrWhiteSpace(serverId)
            ? serverId
            : _intercom.ResolveActiveWebRtcServer()?.Id ?? "webrtc-server-intercom-default";
        return TryStartNdiEgressAsync(key, ndiName, roomName, sid, keyed, ct, lostSource, frameFit, frameAnchor);
    }

    /// <summary>Apply framing/loss options to a live NDI egress and persist for restart.</summary>
    public async Task ApplyNdiPresentationAsync(
        string? egressId,
        string ndiName,
        string? lostSource,
        string? frameFit,
        string? frameAnchor,
        CancellationToken ct)
    {
        // Options are normalized before use, so the live endpoint and the stored config receive
        // the same values.
        var lost = NdiOutputPresentation.NormalizeLost(lostSource);
        var fit = NdiOutputPresentation.NormalizeFit(frameFit);
        var anchor = NdiOutputPresentation.NormalizeAnchor(frameAnchor);

        WebRtcNdiEgressEndpoint? live = null;
        // Lookup by egress id first, then by NDI name or endpoint name, case-insensitively.
        if (!string.IsNullOrWhiteSpace(egressId))
            live = _registry.GetById(egressId!) as WebRtcNdiEgressEndpoint;
        live ??= _registry.GetAll().OfType<WebRtcNdiEgressEndpoint>()
            .FirstOrDefault(e => string.Equals(e.NdiName, ndiName, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(e.Name, ndiName, StringComparison.OrdinalIgnoreCase));
        // When no live endpoint matches, nothing is applied and nothing is persisted.
        live?.ApplyPresentation(lost, fit, anchor);

        if (live is not null && _configs is not null)
        {
            var all = await _configs.LoadAllAsync();
            var config = all.FirstOrDefault(c => string.Equals(c.Id, live.Id, StringComparison.Ordinal));
            if (config is not null)
            {
                // Persisting the options lets a restarted endpoint come back with the same
                // framing.
                config.Properties["lostSource"] = lost;
                config.Properties["frameFit"] = fit;
                config.Properties["frameAnchor"] = anchor;
                await _configs.SaveAsync(config);
            }
        }
    }

    /// <summary>
    /// Creates + opens a stable <c>webrtc-egress-ndi-{sessionId}</c> endpoint so the
    /// contributor gets an NDI name in the recipe, PTZ cache and tally paths.
    /// Failures are non-fatal: contribute still works, operator sees an honest gap.
    /// </summary>
    private async Task<(string? EndpointId, string? NdiError)> TryStartNdiEgressAsync(
        string sessionId, string ndiName, string roomName, string serverId, bool keyed, CancellationToken ct,
        string? lostSource = null, string? frameFit = null, string? frameAnchor = null)
    {
        var life = _lifecycle?.Invoke();
        // Both the config store and the lifecycle service are required; either missing returns an
        // error with no endpoint id.
        if (_configs is null || life is null)
            return (null, "ShowServer could not start NDI egress (endpoint lifecycle is not ready).");

        // Already-prefixed keys pass through; others become "webrtc-egress-ndi-" plus up to 40
        // sanitized characters.
        var id = sessionId.StartsWith("webrtc-egress-ndi-", StringComparison.Ordinal)
            ? sessionId
            : "webrtc-egress-ndi-" + SanitizeId(sessionId, 40);

        // Leftovers are destroyed before the name check, so a zombie egress holding the requested
        // name does not make it look taken.
        await DestroySessionLeftoverNdiAsync(id, sessionId, life, ct).ConfigureAwait(false);

        if (await NdiNameTakenByOtherAsync(id, ndiName, ct).ConfigureAwait(false))
            return (null, $"NDI name '{ndiName}' is already in use.");

        var lost = NdiOutputPresentation.NormalizeLost(lostSource);
        var fit = NdiOutputPresentation.NormalizeFit(frameFit);
        var anchor = NdiOutputPresentation.NormalizeAnchor(frameAnchor);

        // Same endpoint already registered: reuse it and return its runtime fault, which is null
        // when healthy.
        if (_registry.GetById(id) is WebRtcNdiEgressEndpoint existing)
        {
            // Restart of the same session: refresh framing options before the loop reads them.
            existing.ApplyPresentation(lost, fit, anchor);
            if (_configs is not null)
            {
                var all = await _configs.LoadAllAsync();
                var c = all.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
                if (c is not null)
                {
                    c.Properties["lostSource"] = lost;
                    c.Properties["frameFit"] = fit;
                    c.Properties["frameAnchor"] = anchor;
                    await _configs.SaveAsync(c);
                }
            }

            return (id, existing.NdiRuntimeFault);
        }

        // Pins the new egress to this cluster node when cluster service is available.
        var nodeId = _cluster?.Invoke()?.ThisNode.NodeId;
        var config = new EndpointConfig(
            id,
            "webrtc-egress-ndi",
            ndiName,
            AutoStart: true,
            Properties: new Dictionary<string, string>
            {
                ["ndiName"] = ndiName,
                ["webrtcServerId"] = serverId,
                ["roomName"] = roomName,
                ["contributorSessionId"] = sessionId,
                ["keyed"] = keyed ? "true" : "false",
                ["lostSource"] = lost,
                ["frameFit"] = fit,
                ["frameAnchor"] = anchor,
            },
            AssignedNodeId: nodeId);

        try
        {
            // The config is saved before opening so the endpoint exists in storage; on any
            // exception it is deleted again so no AutoStart config is left behind.
            await _configs.SaveAsync(config);
            // A runtime fault after opening is returned together with the id, so the caller
            // records the endpoint while showing the fault.
            if (await life.OpenEndpointAsync(config, ct) is WebRtcNdiEgressEndpoint opened &&
                !string.IsNullOrWhiteSpace(opened.NdiRuntimeFault))
                return (id, opened.NdiRuntimeFault);
            return (id, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NDI egress '{Name}' could not start", ndiName);
            try { await _configs.DeleteAsync(id); } catch { }
            return (null, "NDI egress failed on ShowServer: " + ex.Message);
        }
    }

    /// <summary>
    /// Mint a fresh video-return / IFB listener join for an existing source room.
    /// Used on phone reconnects so JoinInfo is never revoked while a leg is still applied.
    /// </summary>
    public async Task<WebRtcJoinDto?> MintReturnJoinAsync(
        string sourceId,
        string identity,
        string role,
        string requestHost,
        CancellationToken ct = default)
    {
        // Resolves the source against a fresh source list and the currently active server, the
        // same way a session start does.
        var sources = await ListSourcesAsync(ct);
        var serverNode = _intercom.ResolveActiveWebRtcServer();
        var tokens = serverNode?.Tokens ?? _tokens;
        var port = serverNode is { IsSharedManager: false } ? serverNode.HttpPort : _intercom.Settings.LiveKitPort;
        var rtcUrl = _intercom.BuildRtcUrl(requestHost, port);
        var direct = _intercom.BuildDirectRtcUrls(port);
        return MintListener(tokens, rtcUrl, direct, sourceId, identity, role, sources);
    }

    private static WebRtcJoinDto? MintListener(
        LiveKitTokenService tokens,
        string rtcUrl,
        IReadOnlyList<string> direct,
        string sourceId,
        string identity,
        string role,
        IReadOnlyList<WebRtcSourceDto> sources)
    {
        // Null for a blank id or an id not in the supplied source list.
        if (string.IsNullOrWhiteSpace(sourceId)) return null;
        var src = sources.FirstOrDefault(s => s.Id == sourceId);
        if (src is null) return null;
        // The listener identity is derived from the caller and role, e.g. "phone-1:return-video",
        // keeping it distinct from the publishing identity.
        var listenerIdentity = $"{identity}:{role}";
        var token = tokens.GenerateToken(
            listenerIdentity, src.RoomName, LiveKitGrantOptions.Listener(), name: role,
            ttl: TimeSpan.FromHours(6));
        return new WebRtcJoinDto(rtcUrl, token, src.RoomName, listenerIdentity, role, direct, src.Kind);
    }

    private async Task RunTestPublisherAsync(
        TestPublisher pub, string rtcUrl, string token, CancellationToken ct)
    {
        try
        {
            // The audio generator repeatedly plays its name as 0.5-second tones; the video
            // generator publishes 320x180 frames in a loop until cancelled.
            if (pub.Kind == "audio")
            {
                var probe = await IntercomToneProbe.ConnectAsync(rtcUrl, token, pub.Identity, false, _logger, ct);
                pub.Probe = probe;
                while (!ct.IsCancellationRequested)
                    await probe.PlayTextAsync(pub.Name, toneSeconds: 0.5f, ct);
            }
            else
            {
                var probe = await IntercomVideoProbe.ConnectAsync(
                    rtcUrl, token, pub.Identity, pub.Id, width: 320, height: 180, false, _logger, ct);
                pub.Probe = probe;
                while (!ct.IsCancellationRequested)
                    await probe.PublishFramesAsync(30, 15, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Test source '{Id}' publisher ended", pub.Id);
            pub.Running = false;
        }
    }

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '-', then edge dashes are
    /// trimmed. Example: "Cam #1 (left)" gives "Cam--1--left". An all-symbol or empty id becomes
    /// "src"; the length cap is clamped to 1–64; a null id throws.
    /// </summary>
    public static string SanitizeId(string id, int maxLength = 40)
    {
        var cleaned = new string(id.Select(c =>
            char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');
        if (cleaned.Length == 0) cleaned = "src";
        var cap = Math.Clamp(maxLength, 1, 64);
        return cleaned.Length > cap ? cleaned[..cap] : cleaned;
    }

    /// <summary>
    /// Mutable record of a live contribution; RefreshSessionAsync updates the settable fields in
    /// place, while Id, Identity, RoomName and WebRtcServerId stay fixed for its lifetime.
    /// </summary>
    public sealed class ContributeSession
    {
        public required string Id { get; init; }
        public required string DisplayName { get; set; }
        public required string Identity { get; init; }
        public required string RoomName { get; init; }
        public required string WebRtcServerId { get; init; }
        public bool AutoNdi { get; set; }
        public string? NdiName { get; set; }
        public string? EgressEndpointId { get; set; }
        public string? EgressError { get; set; }
        public string? ReturnVideoSourceId { get; set; }
        public string? ReturnAudioSourceId { get; set; }
        public DateTime StartedAt { get; init; }
        public bool Alpha { get; set; }
        public string? DeviceName { get; init; }
    }

    /// <summary>
    /// Running is written by the background publisher loop; Probe is set once connected and
    /// disposed by StopTestSourceAsync.
    /// </summary>
    private sealed class TestPublisher
    {
        public required string Id { get; init; }
        public required string Kind { get; init; }
        public required string Name { get; init; }
        public required string RoomName { get; init; }
        public required string Identity { get; init; }
        public bool Running { get; set; }
        public required CancellationTokenSource Cts { get; init; }
        public object? Probe { get; set; }
    }
}
