/*
 * A hosted background service that turns remote-browser slot occupancy and LiveKit room
 * participants into per-slot event strings for SlotEventRaised listeners. Occupancy arrives two
 * ways: pushed through the OccupancyChanged handler, and polled every 250 ms. Both paths feed the
 * detector, and Raise fans its returned events out to listeners. A second loop polls LiveKit each
 * second for the tracks an occupant actually publishes and reports them through NoteInbound. The
 * last successful track probe per slot is kept in _lastInbound. The handler and the loops share it
 * under _inboundGate.
 */
using TelreLia.Core.Intercom;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Observes remote-browser slot occupancy and LiveKit
/// participant track types, and raises the slot's
/// events. It takes no stream-manifest input.
/// </summary>
public sealed class RemoteBrowserSlotEventMonitor
    : BackgroundService
{
    private readonly RemoteBrowserSlotService _slots;
    private readonly IntercomService _intercom;
    private readonly RemoteBrowserSlotEventDetector _detector;
    private readonly ILogger<RemoteBrowserSlotEventMonitor> _logger;
    /// <summary>
    /// Last successfully probed microphone and camera presence, keyed by ordinal slot id; only read
    /// or written while holding _inboundGate.
    /// </summary>
    private readonly Dictionary<string, (bool Microphone, bool Camera)> _lastInbound
        = new(StringComparer.Ordinal);
    private readonly object _inboundGate = new();

    public RemoteBrowserSlotEventMonitor(
        RemoteBrowserSlotService slots,
        IntercomService intercom,
        ILogger<RemoteBrowserSlotEventMonitor> logger,
        TimeProvider? clock = null)
    {
        _slots = slots;
        _intercom = intercom;
        _logger = logger;
        _detector = new(clock);
        // Subscribed in the constructor so pushed changes arrive even before ExecuteAsync starts;
        // StopAsync removes the subscription.
        _slots.OccupancyChanged +=
            OnOccupancyChanged;
    }

    /// <summary>
    /// Arguments are the slot id and one event string; Raise invokes it once per event returned by
    /// the detector.
    /// </summary>
    public event Action<string, string>? SlotEventRaised;

    protected override Task ExecuteAsync(
        CancellationToken stoppingToken)
    {
        var occupancyTask = RunLoop(
            SampleOccupancyAsync,
            TimeSpan.FromMilliseconds(250),
            stoppingToken);
        var inboundTask = RunLoop(
            SampleInboundAsync,
            TimeSpan.FromSeconds(1),
            stoppingToken);
        // Both loops watch stoppingToken, so the returned task completes only once both have left
        // their while loops.
        return Task.WhenAll(occupancyTask, inboundTask);
    }

    public override Task StopAsync(
        CancellationToken cancellationToken)
    {
        _slots.OccupancyChanged -=
            OnOccupancyChanged;
        return base.StopAsync(cancellationToken);
    }

    private async Task RunLoop(
        Func<CancellationToken, Task> tick,
        TimeSpan delay,
        CancellationToken ct)
    {
        // The delay follows each tick, so the real period is tick time plus delay. A
        // non-cancellation failure is logged at debug level and the loop keeps going; cancellation
        // during the tick or the delay ends it.
        while (!ct.IsCancellationRequested) {
            try {
                await tick(ct);
            } catch (OperationCanceledException)
                when (ct.IsCancellationRequested) {
                break;
            } catch (Exception ex) {
                _logger.LogDebug(
                    ex,
                    "Remote browser slot event sample failed");
            }
            try {
                await Task.Delay(delay, ct);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    private void OnOccupancyChanged(
        string slotId,
        RemoteBrowserOccupant? occupant)
    {
        try {
            if (occupant is null) {
                // Dropping the held probe result here stops a later occupant of the same slot from
                // inheriting the previous occupant's tracks through the hold fallback.
                ForgetInbound(slotId);
                Raise(slotId, _detector.Observe(
                    slotId,
                    occupied: false,
                    audioTrack: false,
                    videoTrack: false));
                return;
            }
            // The pushed change carries no slot settings, so video and audio are allowed here; the
            // 250 ms sample passes the slot's own AllowVideo and AllowAudio. FromOccupancy returns
            // (camera, microphone), which map to videoTrack and audioTrack.
            var (hasCamera, hasMicrophone) =
                RemoteBrowserSlotMediaPresence.FromOccupancy(
                    occupied: true,
                    viewOnly: occupant.ViewOnly,
                    cameraMuted: occupant.CameraMuted,
                    microphoneMuted: occupant.MicrophoneMuted,
                    allowVideo: true,
                    allowAudio: true);
            Raise(slotId, _detector.Observe(
                slotId,
                occupied: true,
                audioTrack: hasMicrophone,
                videoTrack: hasCamera));
        } catch (Exception ex) {
            _logger.LogDebug(
                ex,
                "Occupancy event sample failed for slot {Slot}",
                slotId);
        }
    }

    private async Task SampleOccupancyAsync(
        CancellationToken ct)
    {
        var slots = await _slots.ListAsync();
        var occupied = _slots.OccupancySnapshot();
        // The detector receives every currently listed id before any Observe call in this sample.
        _detector.Retain(slots.Select(s => s.Id));
        foreach (var slot in slots) {
            // A slot missing from the snapshot counts as vacant, so each 250 ms tick repeats an
            // unoccupied observation for it.
            if (!occupied.TryGetValue(
                    slot.Id,
                    out var occupant)) {
                ForgetInbound(slot.Id);
                Raise(slot.Id, _detector.Observe(
                    slot.Id,
                    occupied: false,
                    audioTrack: false,
                    videoTrack: false));
                continue;
            }
            var (hasCamera, hasMicrophone) =
                RemoteBrowserSlotMediaPresence.FromOccupancy(
                    occupied: true,
                    viewOnly: occupant.ViewOnly,
                    cameraMuted: occupant.CameraMuted,
                    microphoneMuted: occupant.MicrophoneMuted,
                    allowVideo: slot.AllowVideo,
                    allowAudio: slot.AllowAudio);
            Raise(slot.Id, _detector.Observe(
                slot.Id,
                occupied: true,
                audioTrack: hasMicrophone,
                videoTrack: hasCamera));
        }
    }

    private async Task SampleInboundAsync(
        CancellationToken ct)
    {
        var slots = await _slots.ListAsync();
        var occupied = _slots.OccupancySnapshot();
        foreach (var slot in slots) {
            // Only occupied slots are probed, which limits LiveKit calls to slots that can have a
            // participant.
            if (!occupied.ContainsKey(slot.Id))
                continue;
            var (microphone, camera, probed) =
                await ReadInboundAsync(slot.Id, ct);
            if (!probed) {
                // Holding the last known fact rather
                // than clearing status on a transient
                // probe failure keeps the reported state
                // stable while the roster is briefly
                // unreachable.
                lock (_inboundGate) {
                    if (_lastInbound.TryGetValue(
                            slot.Id,
                            out var held)) {
                        microphone = held.Microphone;
                        camera = held.Camera;
                    } else {
                        // With no successful earlier probe there is nothing to hold, so nothing is
                        // reported for this slot this round.
                        continue;
                    }
                }
            } else {
                lock (_inboundGate) {
                    _lastInbound[slot.Id] =
                        (microphone, camera);
                }
            }
            // Camera maps to video and microphone to audio, whether the values are fresh or held.
            _slots.NoteInbound(
                slot.Id,
                video: camera,
                audio: microphone);
        }
    }

    private async Task<(bool Microphone, bool Camera, bool Probed)>
        ReadInboundAsync(
            string slotId,
            CancellationToken ct)
    {
        try {
            var roomName =
                _slots.ContributeRoomName(slotId);
            var identity =
                ContributeIdentity
                    .ForRemoteBrowserSlot(slotId);
            var participants =
                await _intercom.ListRoomParticipantsAsync(
                    roomName,
                    ct);
            // The slot's contributor is matched by exact ordinal identity. If none is found, null
            // tracks go to FromLiveKitTrackTypes.
            var participant = participants
                .FirstOrDefault(p => string.Equals(
                    p.Identity,
                    identity,
                    StringComparison.Ordinal));
            var (camera, microphone) =
                RemoteBrowserSlotMediaPresence
                    .FromLiveKitTrackTypes(
                        participant?.Tracks?.Select(
                            t => t.Type));
            // FromLiveKitTrackTypes yields (camera, microphone), and this reorders them into the
            // (Microphone, Camera, Probed) shape.
            return (microphone, camera, true);
        } catch (Exception ex) {
            _logger.LogDebug(
                ex,
                "LiveKit track sample failed for slot {Slot}",
                slotId);
            // Probed false tells SampleInboundAsync to fall back on held values instead of
            // reporting that no tracks exist.
            return (false, false, false);
        }
    }

    private void ForgetInbound(string slotId)
    {
        lock (_inboundGate) {
            _lastInbound.Remove(slotId);
        }
    }

    private void Raise(
        string slotId,
        IReadOnlyList<string> events)
    {
        // Events are delivered in the detector's order. A listener that throws is logged, and the
        // remaining events are still raised. Within a multicast invoke, though, subscribers after
        // the throwing one miss that event.
        foreach (var evt in events) {
            try {
                SlotEventRaised?.Invoke(slotId, evt);
            } catch (Exception ex) {
                _logger.LogWarning(
                    ex,
                    "Slot event listener failed: {Slot} {Event}",
                    slotId,
                    evt);
            }
        }
    }
}
