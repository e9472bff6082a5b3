using System.Collections.Concurrent;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Io.Ai;
using TelreLia.Io.Ai.Voice;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// One assistant room per (voice endpoint × requester) — a private two-way
/// conversation between the connecting person and the selected voice LLM:
/// a station-style browser join whose token identity is the requester's own
/// (so any number of requesters can be in rooms of the same endpoint),
/// plus that requester's own LLM participant running the endpoint's full
/// converse chain.
/// </summary>
public class AssistantRoomService : BackgroundService
{
    /// <summary>
    /// How long a room may sit with no human inside before its worker
    /// detaches the bridge participant and lets the room close. Long enough
    /// to ride out a page reload or a brief network drop.
    /// </summary>
    internal static readonly TimeSpan EmptyRoomGrace = TimeSpan.FromSeconds(75);
    /// <summary>
    /// Presence is polled every 10s, so the empty-room cut-off fires between 75 and about 85
    /// seconds after the last human leaves.
    /// </summary>
    private static readonly TimeSpan PresencePollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// One live assistant room. <see cref="Conversation"/> is published by
    /// the worker thread once the bridge is up — the abort endpoint reads it
    /// to cut the in-flight answer/TTS when the user talks over the LLM.
    /// </summary>
    private sealed class Worker
    {
        public Worker(string roomName, string endpointId, string llmIdentity)
        {
            RoomName = roomName;
            EndpointId = endpointId;
            LlmIdentity = llmIdentity;
            Cts = new CancellationTokenSource();
        }

        public string RoomName { get; }
        public string EndpointId { get; }
        public string LlmIdentity { get; }
        public CancellationTokenSource Cts { get; }
        public Task? Task { get; set; }
        /// <summary>
        /// Volatile because the bridge callback writes it and the abort path reads it from another
        /// thread; null whenever no bridge is attached.
        /// </summary>
        public volatile VoiceConversation? Conversation;
    }

    private readonly IntercomService _intercom;
    private readonly LiveKitTokenService _tokens;
    private readonly LiveKitRoomServiceClient _rooms;
    private readonly IEndpointRegistry _endpoints;
    private readonly ILogger<AssistantRoomService> _logger;
    /// <summary>
    /// Keyed by the tenant-qualified room name; at most one worker per room, and a worker removes
    /// its own entry when it exits.
    /// </summary>
    private readonly ConcurrentDictionary<string, Worker> _workers = new();

    public AssistantRoomService(
        IntercomService intercom,
        LiveKitTokenService tokens,
        LiveKitRoomServiceClient rooms,
        IEndpointRegistry endpoints,
        ILogger<AssistantRoomService> logger)
    {
        _intercom = intercom;
        _tokens = tokens;
        _rooms = rooms;
        _endpoints = endpoints;
        _logger = logger;
    }

    /// <summary>
    /// Validates a selection and mints the requester's room token; the
    /// endpoint's bridge worker spins up if it isn't already running.
    /// <paramref name="existingIdentity"/> lets the client keep a stable
    /// identity across reconnects/reloads.
    /// </summary>
    public (IntercomService.JoinResult? Result, string? Error, int StatusCode) Join(
        string endpointId, string? authenticatedUsername,
        string? requestedDisplayName, string? existingIdentity, string requestHost)
    {
        var live = _intercom.LiveKitStatus;
        // Starting is accepted so a join can succeed while the media server is still coming up;
        // the worker waits for it either way.
        if (live is not (LiveKitStatus.Running or LiveKitStatus.Starting))
            return (null, "Can't connect — the media server is not running", 503);

        if (_endpoints.GetById(endpointId) is not VoiceLlmEndpoint voice)
            return (null, "Voice LLM endpoint not found", 404);
        if (!voice.IsOpen)
            return (null, $"Voice LLM endpoint '{voice.Name}' is not running", 409);
        if (string.IsNullOrWhiteSpace(voice.Options.ApiKey))
            return (null, $"Voice LLM endpoint '{voice.Name}' has no API key configured", 409);

        // The literal "anonymous" username is treated the same as no username, so it never becomes
        // a shared "user:anonymous" identity.
        var authed = !string.IsNullOrWhiteSpace(authenticatedUsername)
                     && authenticatedUsername != "anonymous";
        // Stable per-requester identity. Same shape as the station's
        // "user:{username}" for signed-in users; anonymous/reconnecting
        // guests reuse the client's stored "guest:…" value.
        var identity = authed
            ? "user:" + authenticatedUsername
            : !string.IsNullOrWhiteSpace(existingIdentity)
              && existingIdentity.StartsWith("guest:", StringComparison.Ordinal)
              && existingIdentity.Length <= 64
                ? existingIdentity.Trim()
                : "guest:" + Guid.NewGuid().ToString("N")[..8];

        var humanName = string.IsNullOrWhiteSpace(requestedDisplayName)
            ? (authed ? authenticatedUsername : "Guest")
            : requestedDisplayName.Trim();

        // The identity is folded into the room name, so each requester gets
        // their own room of the endpoint.
        string room;
        // An identity or endpoint id that the room-name builder rejects becomes a 400 instead of
        // an exception.
        try { room = IntercomRoomNames.Assistant(_intercom.TenantId, endpointId, IntercomRoomNames.RequesterKey(identity)); }
        catch (ArgumentException ex) { return (null, ex.Message, 400); }
        // The worker starts before the token is minted, so the LLM participant is already on its
        // way when the browser connects.
        EnsureWorker(room, voice, humanName);

        var token = _tokens.GenerateToken(
            identity,
            room,
            LiveKitGrantOptions.Station(allowVideo: true), // + data: the abort path
            name: humanName,
            ttl: TimeSpan.FromHours(Math.Clamp(_intercom.Settings.TokenTtlHours, 1, 720)));

        const string preset = "voice";
        var (maxBitrate, stereo, dtx, red, voiceProcessing)
            = IntercomQuality.Map(preset);

        return (new IntercomService.JoinResult(
            RtcUrl: _intercom.BuildRtcUrl(requestHost),
            RtcToken: token,
            RoomName: room,
            Identity: identity,
            DisplayName: humanName,
            Quality: preset,
            MaxBitrate: maxBitrate,
            Stereo: stereo,
            Dtx: dtx,
            Red: red,
            VoiceProcessing: voiceProcessing,

            DirectRtcUrls: _intercom.BuildDirectRtcUrls()), null, 200);
    }

    /// <summary>
    /// Cuts the requester's assistant room's in-flight conversation answer
    /// + TTS. False if there is no such live room / nothing in flight right now.
    /// </summary>
    public async Task<bool> AbortResponseAsync(string endpointId, string identity, CancellationToken ct = default)
    {
        string room;
        // The room name is derived exactly as in Join, so an abort only reaches the caller's own
        // room; a name that fails to build means no such room.
        try { room = IntercomRoomNames.Assistant(_intercom.TenantId, endpointId, IntercomRoomNames.RequesterKey(identity)); }
        catch (ArgumentException) { return false; }
        if (!_workers.TryGetValue(room, out var worker)) return false;
        var conversation = worker.Conversation;
        return conversation is not null && await conversation.AbortResponseAsync(ct);
    }

    /// <summary>Tenant-qualified names of currently open rooms — for the intercom test surface.</summary>
    public IReadOnlyList<string> ActiveRooms => _workers.Keys.ToList();

    private void EnsureWorker(string roomName, VoiceLlmEndpoint voice, string requesterName)
    {
        // Fast path. TryAdd below settles races, and a losing caller disposes its unused token
        // source.
        if (_workers.ContainsKey(roomName)) return;
        // The LLM identity depends only on the endpoint; rooms are kept apart by room name. Its
        // "llm:" prefix is what presence checks leave out.
        var worker = new Worker(roomName, voice.Id, "llm:assistant:" + voice.Id);
        if (!_workers.TryAdd(roomName, worker)) { worker.Cts.Dispose(); return; }
        // The Task is assigned after the worker is already visible in the dictionary, so shutdown
        // may see a null Task and skip waiting for it.
        worker.Task = Task.Run(() => RunWorkerAsync(worker, requesterName));
    }

    private async Task RunWorkerAsync(Worker worker, string requesterName)
    {
        var ct = worker.Cts.Token;
        _logger.LogInformation("Assistant room {Room} starting (requester '{Requester}')", worker.RoomName, requesterName);
        try
        {
            // The grace clock starts at worker creation, so the requester has the full 75s to
            // actually join.
            var lastHumanSeen = DateTime.UtcNow;
            while (!ct.IsCancellationRequested)
            {
                // Pre-flight: wait for the media server to come up.
                if (_intercom.LiveKitStatus is not (LiveKitStatus.Running or LiveKitStatus.Starting))
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                    continue;
                }
                if (_endpoints.GetById(worker.EndpointId) is not VoiceLlmEndpoint voice || !voice.IsOpen)
                {
                    // No LLM to bridge — but a human may well be in the
                    // room; keep the grace clock running so the room is
                    // still reaped once they leave.
                    lastHumanSeen = (await UpdateHumanPresenceAsync(worker, lastHumanSeen, ct)) ?? lastHumanSeen;
                    // Without this break a room whose endpoint was closed or removed would keep
                    // its worker alive forever.
                    if (DateTime.UtcNow - lastHumanSeen > EmptyRoomGrace) break;
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    continue;
                }

                var llmToken = _tokens.GenerateToken(
                    worker.LlmIdentity, worker.RoomName,
                    LiveKitGrantOptions.LlmParticipant(hidden: false),
                    name: voice.Name,
                    ttl: TimeSpan.FromDays(7),
                    attributes: new Dictionary<string, string>
                    {
                        ["bps.llm"] = "1",
                        ["bps.llm.endpoint"] = worker.EndpointId,
                        ["bps.assistant"] = "1"
                    });

                // Linked to the worker token, so a worker shutdown also stops this bridge attempt
                // and its watchdog.
                using var bridgeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Empty-room watchdog: while the bridge is attached, watch
                // for humans. When the room has been human-empty for
                // EmptyRoomGrace, cancel the worker so the LLM participant
                // detaches and the room can close.
                var presenceTask = Task.Run(async () =>
                {
                    while (!bridgeCts.Token.IsCancellationRequested)
                    {
                        await Task.Delay(PresencePollInterval, bridgeCts.Token);
                        lastHumanSeen = (await UpdateHumanPresenceAsync(worker, lastHumanSeen, bridgeCts.Token)) ?? lastHumanSeen;
                        if (DateTime.UtcNow - lastHumanSeen > EmptyRoomGrace)
                        {
                            _logger.LogInformation(
                                "Assistant room {Room} empty for {Grace}s — detaching the LLM participant",
                                worker.RoomName, (int)EmptyRoomGrace.TotalSeconds);
                            // This cancels the whole worker, not only the bridge, so the loop
                            // exits and the room is released instead of retrying.
                            worker.Cts.Cancel();
                            return;
                        }
                    }
                });
                try
                {
                    var bridge = new IntercomLlmBridge(_logger);
                    // Assistant rooms talk back into the server's own
                    // loopback port.
                    var rtcUrl = _intercom.BuildLoopbackRtcUrl();
                    await bridge.RunAsync(rtcUrl, llmToken, $"asst-{worker.EndpointId}", voice, true,
                        () => true, // never aborts on room health
                        () => _logger.LogInformation("Assistant room {Room} live: endpoint '{Endpoint}'", worker.RoomName, voice.Name),
                        bridgeCts.Token,
                        conversationLabel: "assistant room: " + requesterName,
                        // Publish the conversation so the abort path can reach it.
                        onConversation: c => worker.Conversation = c);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Assistant room {Room} bridge failed — retrying in 5s", worker.RoomName);
                }
                finally
                {
                    // Cleared first so the abort path cannot reach a conversation whose bridge has
                    // ended.
                    worker.Conversation = null;
                    // Stop the watchdog before deciding to retry or exit —
                    // the poll must not outlive the bridge.
                    bridgeCts.Cancel();
                    // The watchdog writes lastHumanSeen, so it is awaited before the loop reads
                    // that value again.
                    try { await presenceTask; } catch { /* shutting down or dispose race */ }
                }

                if (ct.IsCancellationRequested) return;
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Assistant room {Room} worker crashed", worker.RoomName);
        }
        finally
        {
            // Removing the entry lets the next Join for this room start a new worker.
            _workers.TryRemove(worker.RoomName, out _);
            _logger.LogInformation("Assistant room {Room} closed", worker.RoomName);
        }
    }

    /// <summary>
    /// Refreshes the room's human-presence clock: stamps <see cref="DateTime.UtcNow"/>
    /// if any participant that isn't an LLM bridge is currently in the
    /// room, and returns null otherwise. A momentarily unreachable server
    /// counts as present — false emptiness would reap a live conversation.
    /// </summary>
    private async Task<DateTime?> UpdateHumanPresenceAsync(Worker worker, DateTime lastSeen, CancellationToken ct)
    {
        try
        {
            var participants = await _rooms.ListParticipantsAsync(worker.RoomName, ct);
            // An empty room and a room with only "llm:" participants both count as no human
            // present.
            return participants.Any(p => !p.Identity.StartsWith("llm:", StringComparison.Ordinal))
                ? DateTime.UtcNow
                : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            return DateTime.UtcNow;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The service does no work of its own; it only waits for host shutdown and then stops the
        // workers.
        try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken); }
        catch (OperationCanceledException) { }
        foreach (var worker in _workers.Values.ToList())
        {
            worker.Cts.Cancel();
            if (worker.Task is { } t)
            {
                // Each worker gets up to 5s to finish; a timeout or fault is ignored so the
                // remaining workers still get stopped.
                try { await t.WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None); } catch { }
            }
        }
    }
}
