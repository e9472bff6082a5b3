/*
 * Keeps stored remote-browser slot definitions and tracks, in memory, which one occupant currently
 * holds each slot. JoinAsync claims a slot through the occupancy tracker and, unless the join is
 * view-only, starts a contribute session through WebRtcContributorService. It writes that session
 * id back onto the occupant record, which is why leave, kick and delete can stop the session
 * later. Status, source-listing and feed methods combine three inputs: the repository's slot
 * settings, the tracker's live occupants and the contributor's source list. Feed joins also carry
 * best-effort LiveKit room presence from DescribeSourceRoomsAsync.
 */
using TelreLia.Core.Decks;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Remote browser slots (web remote-fire / control page as production gear).
/// Occupancy is in-memory only.
/// </summary>
public sealed class RemoteBrowserSlotService
{
    /// <summary>
    /// Persisted slot definitions only; nothing about who is occupying a slot is written here.
    /// </summary>
    private readonly IRepository<RemoteBrowserSlot> _store;
    private readonly WebRtcContributorService _contributor;
    private readonly IntercomService _intercom;
    /// <summary>
    /// One tracker per service instance, built in the constructor and shared by join, heartbeat,
    /// leave, kick, delete and every status call.
    /// </summary>
    private readonly RemoteBrowserOccupancyTracker _occupancy;
    /// <summary>
    /// Optional; when absent, DeckNamesAsync returns an empty map and deck labels resolve with a
    /// null deck name.
    /// </summary>
    private readonly DeckStore? _decks;
    private readonly ILogger<RemoteBrowserSlotService> _logger;

    public RemoteBrowserSlotService(
        IRepository<RemoteBrowserSlot> store,
        WebRtcContributorService contributor,
        IntercomService intercom,
        ILogger<RemoteBrowserSlotService> logger,
        TimeProvider? clock = null,
        DeckStore? decks = null)
    {
        _store = store;
        _contributor = contributor;
        _intercom = intercom;
        _logger = logger;
        _decks = decks;
        // The clock is not kept by this class; only the tracker receives it.
        _occupancy = new RemoteBrowserOccupancyTracker(clock);
    }

    /// <summary>
    /// Subscriptions pass straight through to the tracker, so handlers are raised by the tracker
    /// with the slot id and occupant.
    /// </summary>
    public event Action<string, RemoteBrowserOccupant>? OccupancyChanged
    {
        add => _occupancy.OccupancyChanged += value;
        remove => _occupancy.OccupancyChanged -= value;
    }

    public Task<IReadOnlyList<RemoteBrowserSlot>> ListAsync() => _store.GetAllAsync();

    public Task<RemoteBrowserSlot?> GetAsync(string id) => _store.GetAsync(id);

    /// <summary>
    /// Normalizes the caller's object in place before saving and returns that same instance, so the
    /// caller sees the filled-in id, defaults and trimmed name.
    /// </summary>
    public async Task<RemoteBrowserSlot> UpsertAsync(RemoteBrowserSlot slot)
    {
        if (string.IsNullOrWhiteSpace(slot.Id))
            slot.Id = Guid.NewGuid().ToString("N")[..12];
        slot.Name = string.IsNullOrWhiteSpace(slot.Name) ? "Remote Slot" : slot.Name.Trim();
        // An empty track list gets defaults only when the slot can send; view-only slots may stay
        // empty.
        if (slot.InboundTracks.Count == 0 && !slot.ViewOnly)
            slot.InboundTracks = RemoteBrowserSlot.DefaultInboundTracks();
        // Adds a screen track only when sharing is allowed and no track's Source equals "screen"
        // (case-insensitive). Turning screen share off does not remove an existing screen track.
        if (slot.AllowScreenShare && slot.InboundTracks.TrueForAll(t =>
                !string.Equals(t.Source, "screen", StringComparison.OrdinalIgnoreCase)))
        {
            slot.InboundTracks.Add(new RemoteBrowserInboundTrack
            {
                Key = "screen",
                Name = "Screen",
                Media = "video",
                Source = "screen",
            });
        }
        // The default and optional lists are deduplicated separately, so one source may still sit
        // in both.
        NormalizeFeeds(slot.DefaultReturnFeeds);
        NormalizeFeeds(slot.OptionalReturnFeeds);
        RemoteBrowserActionDeckAccess.Normalize(slot);
        slot.EventBindings = RemoteBrowserSlotEvents.Normalize(slot.EventBindings);
        RemoteBrowserSlotStartMedia.ClearWhenSendOff(slot);
        // UpdatedAt changes on every save; CreatedAt is set only while it still holds the default
        // DateTime value.
        slot.UpdatedAt = DateTime.UtcNow;
        if (slot.CreatedAt == default)
            slot.CreatedAt = DateTime.UtcNow;

        await _store.SaveAsync(slot);
        return slot;
    }

    /// <summary>
    /// Returns null when the source slot is missing. The copy passes through UpsertAsync, so it
    /// gets the same normalization, and an id if its own is blank.
    /// </summary>
    public async Task<RemoteBrowserSlot?> DuplicateAsync(string id)
    {
        var source = await _store.GetAsync(id);
        if (source is null) return null;
        var all = await _store.GetAllAsync();
        // The candidate name is checked against every stored slot's name, the source slot's
        // included.
        var name = RemoteBrowserSlotNamer.NextUnusedName(source.Name, all.Select(s => s.Name));
        var copy = source.CloneForDuplicate(name);
        return await UpsertAsync(copy);
    }

    public async Task<bool> DeleteAsync(string id)
    {
        // An unknown id returns false without touching occupancy.
        if (!await _store.ExistsAsync(id)) return false;
        // Teardown runs only when the occupant has a session id. A failure to stop the session is
        // logged at debug level and does not block releasing the occupancy or deleting the slot.
        if (_occupancy.TryGet(id, out var occ) && occ.SessionId is { } sid)
        {
            try { await _contributor.StopSessionNowAsync(sid); }
            catch (Exception ex) { _logger.LogDebug(ex, "Teardown on slot {Id} delete", id); }
            _occupancy.Release(id, occ.OccupantId);
        }
        await _store.DeleteAsync(id);
        return true;
    }

    /// <summary>
    /// Sources, deck names and one occupancy snapshot are fetched once and shared by every slot.
    /// Output is sorted by name case-insensitively, and a slot with no entry in the snapshot gets a
    /// null occupant.
    /// </summary>
    public async Task<IReadOnlyList<RemoteBrowserSlotStatus>> ListStatusAsync(CancellationToken ct = default)
    {
        var slots = await _store.GetAllAsync();
        var sources = await _contributor.ListSourcesAsync(ct);
        var deckNames = await DeckNamesAsync();
        var snap = _occupancy.Snapshot();
        return slots
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => ToStatus(s, snap.GetValueOrDefault(s.Id), sources, deckNames))
            .ToList();
    }

    public async Task<RemoteBrowserSlotStatus?> GetStatusAsync(string id, CancellationToken ct = default)
    {
        var slot = await _store.GetAsync(id);
        if (slot is null) return null;
        var sources = await _contributor.ListSourcesAsync(ct);
        var deckNames = await DeckNamesAsync();
        // The bool result is ignored; occ stays null when nobody holds the slot.
        _occupancy.TryGet(id, out var occ);
        return ToStatus(slot, occ, sources, deckNames);
    }

    // ── Studio hub ──────────────────────────────────────────────────────────

    /// <summary>Live occupant snapshot for the studio dashboard.</summary>
    public IReadOnlyDictionary<string, RemoteBrowserOccupant> OccupancySnapshot() =>
        _occupancy.Snapshot();

    /// <summary>LiveKit room name for a slot's publish session.</summary>
    public string ContributeRoomName(string slotId) =>
        IntercomRoomNames.Source(_intercom.TenantId, WebRtcContributorService.SanitizeId(
            ContributeIdentity.SessionKey(ContributeIdentity.ForRemoteBrowserSlot(slotId)), 64));

    /// <summary>Remote-browser slots as contribute sources that are not already in the existing list.</summary>
    public IReadOnlyList<WebRtcSourceDto> ListAsSources(
        IReadOnlyList<RemoteBrowserSlot> slots,
        IReadOnlyList<WebRtcSourceDto> existing)
    {
        // A single snapshot gives every entry built in this call the same view of occupancy.
        var snap = _occupancy.Snapshot();
        // This fixed id is used when no active WebRTC server resolves.
        var serverId = _intercom.ResolveActiveWebRtcServer()?.Id
                       ?? "webrtc-server-intercom-default";
        var tenant = _intercom.TenantId;
        var extra = new List<WebRtcSourceDto>();

        foreach (var slot in slots)
        {
            // View-only slots never appear as contribute sources.
            if (slot.ViewOnly) continue;
            var identity = ContributeIdentity.ForRemoteBrowserSlot(slot.Id);
            var sessionKey = ContributeIdentity.SessionKey(identity);
            var room = IntercomRoomNames.Source(tenant,
                WebRtcContributorService.SanitizeId(sessionKey, 64));
            // A view-only occupant does not mark the source as occupied.
            var occupied = snap.TryGetValue(slot.Id, out var occ) && !occ.ViewOnly;
            var publishName = RemoteBrowserAutoNdi.PublishName(slot);
            var autoNdi = publishName is not null;

            // The slot-level entry uses the bare slot id. Checking extra as well as existing stops
            // a slot id that repeats in the input list from being added twice.
            if (!existing.Any(s => string.Equals(s.Id, slot.Id, StringComparison.Ordinal))
                && !extra.Any(s => string.Equals(s.Id, slot.Id, StringComparison.Ordinal)))
            {
                extra.Add(new WebRtcSourceDto(
                    slot.Id, "contribute", slot.Name, room, serverId, occupied,
                    publishName, "both", false, identity, autoNdi, "remote-browser"));
            }

            // Adds one entry per inbound track, id "slotId:trackKey" (slot "ab12" with track
            // "screen" gives "ab12:screen"). Every entry shares the slot's room, identity,
            // occupied flag and NDI settings.
            foreach (var feed in slot.InboundTracks)
            {
                var id = SourceId(slot.Id, feed.Key);
                if (existing.Any(s => string.Equals(s.Id, id, StringComparison.Ordinal))) continue;
                extra.Add(new WebRtcSourceDto(
                    id, "contribute", $"{slot.Name} · {feed.Name}", room, serverId, occupied,
                    publishName, feed.Media, false, identity, autoNdi, "remote-browser"));
            }
        }
        return extra;
    }

    public static string SourceId(string slotId, string trackKey) => $"{slotId}:{trackKey}";

    public async Task<RemoteBrowserJoinResult> JoinAsync(
        string slotId,
        RemoteBrowserJoinRequest req,
        string requestHost,
        CancellationToken ct = default)
    {
        var slot = await _store.GetAsync(slotId);
        if (slot is null) return RemoteBrowserJoinResult.NotFound();

        // Either side can force view-only. Each media permission then needs both the slot and the
        // request to allow it, and is false for view-only joins.
        var viewOnly = slot.ViewOnly || req.ViewOnly;
        var allowAudio = slot.AllowAudio && req.AllowAudio && !viewOnly;
        var allowVideo = slot.AllowVideo && req.AllowVideo && !viewOnly;
        var allowScreen = slot.AllowScreenShare && req.AllowScreenShare && !viewOnly;
        // A blank occupant id is replaced by a fresh 32-hex id, so the tracker sees that request
        // as a new occupant.
        var occupantId = string.IsNullOrWhiteSpace(req.OccupantId)
            ? Guid.NewGuid().ToString("N")
            : req.OccupantId.Trim();
        var display = string.IsNullOrWhiteSpace(req.DisplayName)
            ? slot.Name
            : req.DisplayName.Trim();
        // Start states are computed before occupying so the tracker records them with the
        // occupant.
        var startCam = RemoteBrowserSlotStartMedia.CameraDisabled(allowVideo, viewOnly, slot.StartCameraDisabled);
        var startMic = RemoteBrowserSlotStartMedia.MicrophoneMuted(allowAudio, viewOnly, slot.StartMicrophoneMuted);
        // Busy and Kicked stop the join here. Every other result, new or reused, goes on to
        // set up the session and feeds.
        var occupy = _occupancy.TryOccupy(slotId, occupantId, display, viewOnly, startCam, startMic);
        if (occupy == RemoteBrowserOccupyResult.Busy)
        {
            // The holder's display name is reported; it is null if the holder disappears before
            // this read.
            _occupancy.TryGet(slotId, out var who);
            return RemoteBrowserJoinResult.Occupied(who?.DisplayName);
        }
        if (occupy == RemoteBrowserOccupyResult.Kicked)
            return RemoteBrowserJoinResult.Kicked();

        // True when the tracker reports the slot already belongs to this occupant; it is reported
        // as OccupancyReused in the payload.
        var occupancyReused = occupy == RemoteBrowserOccupyResult.AlreadyYours;
        var identity = ContributeIdentity.ForRemoteBrowserSlot(slot.Id);
        ContributeSessionResult? session = null;
        var sources = await _contributor.ListSourcesAsync(ct);
        // View-only joins start no publish session, so Publish is null in the payload.
        if (!viewOnly)
        {
            var returnFeeds = slot.DefaultReturnFeeds.OrderBy(f => f.Order).ToList();
            // Returns null for a source that is not listed, so such a feed never matches a media
            // test but can still be picked as a fallback.
            string? SourceMedia(string id) => sources.FirstOrDefault(s => s.Id == id)?.Media;
            // Picks the first feed by Order whose source carries video, otherwise the first feed,
            // otherwise null. With feeds [A audio-only, B video], video returns B and audio
            // returns A.
            var defaultId = returnFeeds.FirstOrDefault(f =>
                   SourceMedia(f.SourceId) is "video" or "mixed" or "both")?.SourceId
                ?? returnFeeds.FirstOrDefault()?.SourceId;
            // Picks the first audio-capable feed, falling back to the chosen video feed.
            var audioId = returnFeeds.FirstOrDefault(f =>
                   SourceMedia(f.SourceId) is "audio" or "mixed" or "both")?.SourceId
                ?? defaultId;
            var autoNdi = RemoteBrowserAutoNdi.PublishName(slot);
            session = await _contributor.StartSessionAsync(new StartContributeRequest(
                display,
                identity,
                string.IsNullOrWhiteSpace(req.DeviceName) ? "Remote Browser" : req.DeviceName.Trim(),
                ReturnVideoSourceId: defaultId,
                ReturnAudioSourceId: audioId,
                AutoNdi: autoNdi is not null,
                NdiName: autoNdi,
                NdiEgressKey: autoNdi is not null
                    ? RemoteBrowserAutoNdi.EgressKey(slot.Id)
                    : null), requestHost, ct);
            // Stores the session id so a later leave, kick or delete can stop it; this happens
            // only if an occupant still holds the slot.
            if (_occupancy.TryGet(slotId, out var o))
                o.SessionId = session.SessionId;
        }

        // Return feeds are minted for view-only joins too.
        var feeds = await MintFeedsAsync(slot, identity, occupantId, requestHost, ct);
        var deckNames = await DeckNamesAsync();

        RemoteBrowserPublishJoin? publish = session is null
            ? null
            : new RemoteBrowserPublishJoin(
                session.RtcUrl,
                session.RtcToken,
                session.RoomName,
                session.Identity,
                session.DirectRtcUrls,
                session.SidecarReady);

        // Re-read after the session starts so the status reflects the occupant as it is now.
        _occupancy.TryGet(slotId, out var current);
        return RemoteBrowserJoinResult.Ok(new RemoteBrowserJoinPayload(
            ToStatus(slot, current, Array.Empty<WebRtcSourceDto>(), deckNames, includeEventBindings: false),
            OccupantId: occupantId,
            ViewOnly: viewOnly,
            AllowAudio: allowAudio,
            AllowVideo: allowVideo,
            AllowScreenShare: allowScreen,
            Publish: publish,
            DefaultReturnFeeds: feeds.defaults,
            OptionalReturnFeeds: feeds.optional,
            DefaultActionDecks: MapDeckRefs(slot.DefaultActionDecks, slot.SkipBlankDeckButtons, deckNames),
            OptionalActionDecks: MapDeckRefs(slot.OptionalActionDecks, slot.SkipBlankDeckButtons, deckNames),
            ReturnVideoFillScreen: slot.ReturnVideoFillScreen,
            StartMicrophoneMuted: RemoteBrowserSlotStartMedia.MicrophoneMuted(allowAudio, viewOnly, slot.StartMicrophoneMuted),
            StartCameraDisabled: RemoteBrowserSlotStartMedia.CameraDisabled(allowVideo, viewOnly, slot.StartCameraDisabled),
            OccupancyReused: occupancyReused));
    }

    /// <summary>
    /// Runs synchronously and wraps the tracker's result in a completed task.
    /// </summary>
    public Task<bool> HeartbeatAsync(string slotId, string occupantId,
        bool? cameraMuted = null, bool? microphoneMuted = null)
        => Task.FromResult(_occupancy.Heartbeat(slotId, occupantId, cameraMuted, microphoneMuted));

    /// <summary>
    /// Updates whichever occupant currently holds the slot without checking an occupant id; it does
    /// nothing on an empty slot.
    /// </summary>
    public void NoteInbound(string slotId, bool video, bool audio)
    {
        if (!_occupancy.TryGet(slotId, out var occ)) return;
        occ.InboundVideo = video;
        occ.InboundAudio = audio;
    }

    /// <summary>
    /// Re-mint return joins for an authed occupant (e.g. edit session after admin added sources).
    /// </summary>
    public async Task<RemoteBrowserOccupantFeedsResult> GetOccupantFeedsAsync(
        string slotId, string occupantId, string requestHost, CancellationToken ct = default)
    {
        // Requires both the slot and a matching occupant id before minting anything.
        var slot = await _store.GetAsync(slotId);
        if (slot is null) return RemoteBrowserOccupantFeedsResult.NotFound();
        if (!_occupancy.TryGet(slotId, out var occ)
            || !string.Equals(occ.OccupantId, occupantId, StringComparison.Ordinal))
            return RemoteBrowserOccupantFeedsResult.NotOccupant();
        // A slot switched to view-only after the join downgrades the occupant; nothing here
        // upgrades one back.
        if (slot.ViewOnly && !occ.ViewOnly)
            occ.ViewOnly = true;

        var identity = ContributeIdentity.ForRemoteBrowserSlot(slot.Id);
        var feeds = await MintFeedsAsync(slot, identity, occupantId, requestHost, ct);
        var deckNames = await DeckNamesAsync();
        // Permissions come from the slot alone, not from the original join request.
        var viewOnly = slot.ViewOnly;
        return RemoteBrowserOccupantFeedsResult.Ok(new RemoteBrowserOccupantFeeds(
            feeds.defaults,
            feeds.optional,
            slot.ReturnVideoFillScreen,
            slot.AllowAudio && !viewOnly,
            slot.AllowVideo && !viewOnly,
            slot.AllowScreenShare && !viewOnly,
            viewOnly,
            MapDeckRefs(slot.DefaultActionDecks, slot.SkipBlankDeckButtons, deckNames),
            MapDeckRefs(slot.OptionalActionDecks, slot.SkipBlankDeckButtons, deckNames)));
    }

    /// <summary>
    /// The null-forgiving operator hides that occupant is null when this returns false.
    /// </summary>
    public bool TryGetOccupant(string slotId, out RemoteBrowserOccupant occupant)
        => _occupancy.TryGet(slotId, out occupant!);

    /// <summary>
    /// Only the matching occupant can leave; any other id is a silent no-op.
    /// </summary>
    public async Task LeaveAsync(string slotId, string occupantId, CancellationToken ct = default)
    {
        if (!_occupancy.TryGet(slotId, out var occ) || !string.Equals(
                occ.OccupantId, occupantId, StringComparison.Ordinal))
            return;
        await TeardownOccupantAsync(slotId, occ, forceDisconnect: false, ct);
    }

    /// <summary>
    /// Returns null for an unknown slot. Otherwise it removes whoever holds the slot, with no
    /// occupant-id check, and returns fresh status.
    /// </summary>
    public async Task<RemoteBrowserSlotStatus?> KickAsync(string slotId, CancellationToken ct = default)
    {
        if (await _store.GetAsync(slotId) is null) return null;
        if (_occupancy.TryGet(slotId, out var occ))
            await TeardownOccupantAsync(slotId, occ, forceDisconnect: true, ct);
        return await GetStatusAsync(slotId, ct);
    }

    /// <summary>
    /// Describes what is live on this slot's return-source rooms.
    /// </summary>
    public async Task<RemoteBrowserSourceRoomsResult?> DescribeSourceRoomsAsync(
        string slotId, CancellationToken ct = default)
    {
        var slot = await _store.GetAsync(slotId);
        if (slot is null) return null;

        var tenant = _intercom.TenantId;
        var sources = await _contributor.ListSourcesAsync(ct);
        var sourceById = sources.ToDictionary(s => s.Id, StringComparer.Ordinal);

        // Default feeds come first, then optional ones, each sorted by Order. Grouping keeps the
        // first entry per source, so a source in both lists appears once, under its default label.
        var feeds = slot.DefaultReturnFeeds
            .OrderBy(f => f.Order)
            .Concat(slot.OptionalReturnFeeds.OrderBy(f => f.Order))
            .GroupBy(f => f.SourceId, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        var rooms = new List<RemoteBrowserSourceRoomInfo>();
        foreach (var feed in feeds)
        {
            var sourceId = feed.SourceId;
            // Source ids are sanitized to 40 characters here, whereas contribute room names use
            // 64.
            var room = IntercomRoomNames.Source(tenant,
                WebRtcContributorService.SanitizeId(sourceId, 40));
            IReadOnlyList<LiveKitRoomServiceClient.ParticipantInfo> participants;
            // A failed participant listing counts as an empty room, so one bad room does not abort
            // the whole description.
            try
            {
                participants = await _intercom.ListRoomParticipantsAsync(room, ct);
            }
            catch
            {
                participants = Array.Empty<LiveKitRoomServiceClient.ParticipantInfo>();
            }

            // Participants whose identity starts with "monitor:" or "preview:" are left out of
            // every count.
            var visible = participants
                .Where(p => !p.Identity.StartsWith("monitor:", StringComparison.Ordinal)
                            && !p.Identity.StartsWith("preview:", StringComparison.Ordinal))
                .ToList();
            // Keeps participants that publish tracks, have an "ingest:" identity, or carry a
            // bps.ingest or bps.bridge attribute of "1". The ingest flag repeats that
            // identity-or-attribute test.
            var visibleMapped = visible
                .Where(p => (p.Tracks?.Count ?? 0) > 0
                            || p.Identity.StartsWith("ingest:", StringComparison.Ordinal)
                            || (p.Attributes?.TryGetValue("bps.ingest", out var ig) ?? false) && ig == "1"
                            || (p.Attributes?.TryGetValue("bps.bridge", out var br) ?? false) && br == "1")
                .Select(p => new RemoteBrowserSourceParticipant(
                    p.Identity,
                    p.Name,
                    p.Identity.StartsWith("ingest:", StringComparison.Ordinal)
                    || (p.Attributes?.TryGetValue("bps.ingest", out var ig) ?? false) && ig == "1",
                    (p.Attributes?.TryGetValue("bps.bridge", out var br) ?? false) && br == "1",
                    (p.Tracks ?? new List<LiveKitRoomServiceClient.TrackInfo>())
                        .Select(t => new RemoteBrowserSourceTrack(
                            t.Sid,
                            LiveKitRoomServiceClient.TrackKindName(t.Type),
                            t.Muted,
                            (int)t.Width,
                            (int)t.Height,
                            t.MimeType))
                        .ToList()))
                .ToList();

            // Video tracks are pooled across every kept participant in the room.
            var videoVisible = visibleMapped.SelectMany(p => p.Tracks)
                .Where(t => t.Kind == "video")
                .ToList();

            // Live frames mean an unmuted video track of nonzero width. An unmuted 1280x720 track
            // and an unmuted 0-width track together set both flags. Capture liveness falls back to
            // Live when CaptureLive is null.
            rooms.Add(new RemoteBrowserSourceRoomInfo(
                sourceId,
                RemoteBrowserFeedNamer.Resolve(sourceId, feed.Label, sourceById.GetValueOrDefault(sourceId)?.Name),
                room,
                sourceById.GetValueOrDefault(sourceId)?.Live ?? false,
                sourceById.GetValueOrDefault(sourceId)?.Media,
                visible.Count,
                visibleMapped,
                videoVisible.Count,
                HasLiveVideoFrames: videoVisible.Any(t => !t.Muted && t.Width > 0),
                HasZeroSizeVideo: videoVisible.Any(t => !t.Muted && t.Width == 0),
                sourceById.GetValueOrDefault(sourceId)?.CaptureLive ?? sourceById.GetValueOrDefault(sourceId)?.Live,
                sourceById.GetValueOrDefault(sourceId)?.RtcLive));
        }

        return new RemoteBrowserSourceRoomsResult(slot.Id, slot.Name, rooms);
    }

    private async Task<(List<RemoteBrowserFeedJoin> defaults, List<RemoteBrowserFeedJoin> optional)>
        MintFeedsAsync(
            RemoteBrowserSlot slot,
            string identity,
            string occupantId,
            string requestHost,
            CancellationToken ct)
    {
        // Sources are fetched here for labels and media. DescribeSourceRoomsAsync fetches them
        // again for presence.
        var sources = await _contributor.ListSourcesAsync(ct);
        var presenceBySource = new Dictionary<string, RemoteBrowserSourceRoomInfo>(StringComparer.Ordinal);
        // An exception or a missing slot leaves the presence map empty, so every feed's
        // RoomPresence is null.
        try
        {
            var roomsInfo = await DescribeSourceRoomsAsync(slot.Id, ct);
            if (roomsInfo is not null)
            {
                foreach (var r in roomsInfo.Rooms)
                    presenceBySource[r.SourceId] = r;
            }
        }
        catch
        {
            // best-effort; defaults/optional still mint
        }
        var defaults = new List<RemoteBrowserFeedJoin>();
        var optional = new List<RemoteBrowserFeedJoin>();
        // Counter for the default-feed join name, for example occupant "abc" on the first feed
        // gives "rbs-return-0-abc". Only the first 8 characters of the occupant id are used.
        var i = 0;
        foreach (var feed in slot.DefaultReturnFeeds.OrderBy(f => f.Order))
        {
            var dto = await _contributor.MintReturnJoinAsync(
                feed.SourceId, identity, $"rbs-return-{i++}-{occupantId[..Math.Min(8, occupantId.Length)]}",
                requestHost, ct);
            var src = sources.FirstOrDefault(s => s.Id == feed.SourceId);
            // A source that is not listed is treated as video.
            var medium = src?.Media ?? "video";
            defaults.Add(new RemoteBrowserFeedJoin(
                feed.SourceId,
                RemoteBrowserFeedNamer.Resolve(feed.SourceId, feed.Label, src?.Name),
                medium, feed.Order, true, dto,
                PtzCapabilityTag.ToFeed(src?.Ptz),
                RemoteBrowserReturnFeedGain.Clamp(feed.Gain),
                Label: RemoteBrowserFeedNamer.CustomLabel(feed.SourceId, feed.Label),
                AdjustableGain: feed.AdjustableGain,
                RoomPresence: presenceBySource.GetValueOrDefault(feed.SourceId)));
        }
        // Optional feeds go in stored order. After UpsertAsync normalization that order matches
        // their Order values. Their join name has no occupant part.
        foreach (var feed in slot.OptionalReturnFeeds)
        {
            var dto = await _contributor.MintReturnJoinAsync(
                feed.SourceId, identity, $"rbs-opt-{feed.SourceId}",
                requestHost, ct);
            var src = sources.FirstOrDefault(s => s.Id == feed.SourceId);
            var medium = src?.Media ?? "video";
            optional.Add(new RemoteBrowserFeedJoin(
                feed.SourceId,
                RemoteBrowserFeedNamer.Resolve(feed.SourceId, feed.Label, src?.Name),
                medium, feed.Order, false, dto,
                PtzCapabilityTag.ToFeed(src?.Ptz),
                RemoteBrowserReturnFeedGain.Clamp(feed.Gain),
                Label: RemoteBrowserFeedNamer.CustomLabel(feed.SourceId, feed.Label),
                AdjustableGain: feed.AdjustableGain,
                RoomPresence: presenceBySource.GetValueOrDefault(feed.SourceId)));
        }
        return (defaults, optional);
    }

    /// <summary>
    /// Maps deck id to deck name with ordinal keys.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> DeckNamesAsync()
    {
        if (_decks is null) return new Dictionary<string, string>(StringComparer.Ordinal);
        var decks = await _decks.GetAllAsync();
        return decks.ToDictionary(d => d.Id, d => d.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Sources feed only the label resolution. Default feeds are sorted by Order while optional
    /// feeds keep stored order, and when includeEventBindings is false an empty list replaces the
    /// bindings.
    /// </summary>
    private static RemoteBrowserSlotStatus ToStatus(
        RemoteBrowserSlot slot,
        RemoteBrowserOccupant? occupant,
        IReadOnlyList<WebRtcSourceDto> sources,
        IReadOnlyDictionary<string, string> deckNames,
        bool includeEventBindings = true)
    {
        string? Lbl(string id, string? l) => RemoteBrowserFeedNamer.Resolve(id, l,
            sources.FirstOrDefault(s => s.Id == id)?.Name);
        var status = RemoteBrowserOccupant.StatusOf(occupant);
        return new RemoteBrowserSlotStatus(
            slot.Id,
            slot.Name,
            status,
            occupant?.DisplayName,
            occupant?.OccupiedAt,
            occupant?.LastHeartbeat,
            slot.AllowAudio,
            slot.AllowVideo,
            slot.AllowScreenShare,
            slot.ViewOnly,
            slot.AutoNdi,
            slot.DefaultInviteId,
            slot.DefaultInviteUrl,
            slot.InboundTracks,
            slot.DefaultReturnFeeds
                .OrderBy(f => f.Order)
                .Select(f => new RemoteBrowserFeedRef(
                    f.SourceId, Lbl(f.SourceId, f.Label), f.Order,
                    RemoteBrowserReturnFeedGain.Clamp(f.Gain),
                    RemoteBrowserFeedNamer.CustomLabel(f.SourceId, f.Label),
                    f.AdjustableGain))
                .ToList(),
            slot.OptionalReturnFeeds
                .Select(f => new RemoteBrowserFeedRef(
                    f.SourceId, Lbl(f.SourceId, f.Label), f.Order,
                    RemoteBrowserReturnFeedGain.Clamp(f.Gain),
                    RemoteBrowserFeedNamer.CustomLabel(f.SourceId, f.Label),
                    f.AdjustableGain))
                .ToList(),
            slot.UpdatedAt,
            occupant?.CameraMuted ?? false,
            occupant?.MicrophoneMuted ?? false,
            MapDeckRefs(slot.DefaultActionDecks, slot.SkipBlankDeckButtons, deckNames),
            MapDeckRefs(slot.OptionalActionDecks, slot.SkipBlankDeckButtons, deckNames),
            slot.SkipBlankDeckButtons,
            slot.ReturnVideoFillScreen,
            includeEventBindings ? slot.EventBindings : new List<RemoteBrowserEventBinding>(),
            slot.StartMicrophoneMuted,
            slot.StartCameraDisabled,
            slot.AutoNdiName);
    }

    /// <summary>
    /// Decks are sorted by Order, blank deck ids are dropped, and positions are numbered after
    /// filtering. Orders [0 blank, 1 "x", 2 "y"] give x position 0 and y position 1. A deck id not
    /// in names resolves with a null name.
    /// </summary>
    private static List<RemoteBrowserDeckRef> MapDeckRefs(
        IEnumerable<RemoteBrowserActionDeckRef> refs,
        bool skipBlanks,
        IReadOnlyDictionary<string, string> names) =>
        refs.OrderBy(d => d.Order)
            .Where(d => !string.IsNullOrWhiteSpace(d.DeckId))
            .Select((d, i) =>
            {
                names.TryGetValue(d.DeckId, out var name);
                return new RemoteBrowserDeckRef(
                    d.DeckId,
                    RemoteBrowserFeedNamer.Resolve(d.DeckId, d.Label, name),
                    skipBlanks,
                    i);
            })
            .ToList();

    /// <summary>
    /// Drops blank source ids and repeated ids, keeping the first occurrence, then renumbers Order
    /// from list position rather than the old Order. [A(5), B(2), A] becomes [A(0), B(1)].
    /// </summary>
    private static void NormalizeFeeds(List<RemoteBrowserReturnFeed> feeds)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        feeds.RemoveAll(f => string.IsNullOrWhiteSpace(f.SourceId) || !seen.Add(f.SourceId));
        for (var i = 0; i < feeds.Count; i++)
        {
            feeds[i].Order = i;
            feeds[i].Gain = RemoteBrowserReturnFeedGain.Clamp(feeds[i].Gain);
            feeds[i].Label = RemoteBrowserFeedNamer.CustomLabel(feeds[i].SourceId, feeds[i].Label);
        }
    }

    /// <summary>
    /// Full teardown for an occupant: release occupancy, stop the publish session
    /// (errors are logged and ignored), then for a forced kick also remove the
    /// LiveKit participant from the slot's contribute room.
    /// </summary>
    private async Task TeardownOccupantAsync(
        string slotId, RemoteBrowserOccupant occupant, bool forceDisconnect, CancellationToken ct)
    {
        // The session id is read before release so teardown can still stop it.
        var session = occupant.SessionId;
        // A kick releases the slot regardless of owner; a leave releases only for the given
        // occupant id.
        if (forceDisconnect) _occupancy.ForceRelease(slotId);
        else _occupancy.Release(slotId, occupant.OccupantId);
        // Only a kick removes the LiveKit participant; a voluntary leave relies on the client
        // disconnecting itself. The removal goes first: stopping the session can release the last
        // hold on the media server and stop it before the kick reaches the room.
        if (forceDisconnect)
        {
            try
            {
                // The same identity JoinAsync publishes under, so the removal targets that
                // participant.
                var identity = ContributeIdentity.ForRemoteBrowserSlot(slotId);
                await _intercom.RemoveRoomParticipantAsync(
                    ContributeRoomName(slotId), identity, ct);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "LiveKit kick for slot {Id}", slotId); }
        }
        // Occupants that never started a session, such as view-only joins, skip the stop.
        if (!string.IsNullOrWhiteSpace(session))
        {
            try { await _contributor.StopSessionNowAsync(session, ct); }
            catch (Exception ex) { _logger.LogDebug(ex, "Teardown session for slot {Id}", slotId); }
        }
    }
}
