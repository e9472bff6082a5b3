using System.Linq;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Per-slot occupancy + media edge detection with short hold windows.
/// Occupancy (Connection State) fires immediately. Media edges require
/// MediaHold of stable new publish state before assert; lost-video /
/// lost-audio automatically assert at the same confirmed moment alongside
/// their aggregate pair.
/// </summary>
public sealed class RemoteBrowserSlotEventDetector
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Latch> _slots = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;

    public RemoteBrowserSlotEventDetector(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Feed one probe tick. clientConnected / clientDisconnected are immediate.
    /// Media transitions require MediaHold of continuous new-state samples
    /// before they are emitted and latched.
    /// </summary>
    public IReadOnlyList<string> Observe(string slotId, bool occupied, bool videoTrack, bool audioTrack)
    {
        // Blank slot ids are ignored and no latch is created for them.
        if (string.IsNullOrWhiteSpace(slotId))
        {
            return Array.Empty<string>();
        }

        lock (_gate)
        {
            // A slot seen for the first time starts with everything false, so an occupied first
            // tick reports clientConnected.
            if (!_slots.TryGetValue(slotId, out var latch))
            {
                latch = new Latch();
                _slots[slotId] = latch;
            }

            var now = _clock.GetUtcNow();
            var events = new List<string>(4);

            // Occupancy has no hold window; it flips on the first differing tick.
            if (occupied != latch.Occupied)
            {
                latch.Occupied = occupied;
                if (occupied)
                {
                    // First sight of an occupied slot is one assert.
                    events.Add(RemoteBrowserSlotEvents.ClientConnected);
                }
                else
                {
                    // Drop edges are immediate; any confirmed media is reported lost.
                    EmitMediaPair(latch.Video, latch.Audio, false, false, events);
                    // After a drop every media flag and pending candidate is reset, so a later
                    // reconnect must hold again from scratch.
                    latch.Video = false;
                    latch.Audio = false;
                    latch.PendingVideo = false;
                    latch.PendingAudio = false;
                    latch.VideoSince = now;
                    latch.AudioSince = now;
                    return events;
                }
            }

            // While unoccupied, media samples are ignored and no hold window runs.
            if (!occupied)
            {
                return events;
            }

            // Video is evaluated before audio, so when both confirm on one tick the audio edge
            // sees the already updated video flag.
            ApplyHold(
                ref latch.PendingVideo,
                ref latch.VideoSince,
                videoTrack,
                latch.Video,
                now,
                confirmed =>
                {
                    // The pair is emitted with audio unchanged, so only video-driven edges and
                    // aggregates can fire here.
                    var prevV = latch.Video;
                    var prevA = latch.Audio;
                    latch.Video = confirmed;
                    EmitMediaPair(prevV, prevA, confirmed, prevA, events);
                });

            ApplyHold(
                ref latch.PendingAudio,
                ref latch.AudioSince,
                audioTrack,
                latch.Audio,
                now,
                confirmed =>
                {
                    var prevV = latch.Video;
                    var prevA = latch.Audio;
                    latch.Audio = confirmed;
                    EmitMediaPair(prevV, prevA, prevV, confirmed, events);
                });

            return events;
        }
    }

    public void Forget(string slotId)
    {
        lock (_gate)
        {
            _slots.Remove(slotId);
        }
    }

    /// <summary>Drop latches for sessions that no longer exist.</summary>
    public void Retain(IEnumerable<string> slotIds)
    {
        var keep = new HashSet<string>(slotIds, StringComparer.Ordinal);
        lock (_gate)
        {
            foreach (var id in _slots.Keys.ToList())
            {
                if (!keep.Contains(id))
                {
                    _slots.Remove(id);
                }
            }
        }
    }

    /// <summary>
    /// Three states: a sample matching the confirmed value clears the candidate, a new differing
    /// sample starts the clock, and a repeated one confirms after MediaHold. Example: false, then
    /// true at 0 ms, 300 ms and 500 ms confirms at 500 ms; a false at 300 ms resets it.
    /// </summary>
    private static void ApplyHold(ref bool pending, ref DateTimeOffset since, bool sample, bool confirmed,
        DateTimeOffset now, Action<bool> onConfirm)
    {
        if (sample == confirmed)
        {
            // Stable at the same confirmed value — cancel any pending flip.
            pending = sample;
            since = now;
            return;
        }

        if (sample != pending)
        {
            // New candidate state — restart the hold window.
            pending = sample;
            since = now;
            return;
        }

        // The tick that restarts the window never confirms, so at least two samples are needed
        // even when MediaHold has passed.
        if (now - since >= RemoteBrowserSlotEvents.MediaHold)
        {
            onConfirm(sample);
        }
    }

    /// <summary>
    /// Emit media edges from a confirmed before → after. Same-poll drops also
    /// assert video/audio aggregate lost lines.
    /// </summary>
    private static void EmitMediaPair(
        bool prevVideo, bool prevAudio,
        bool nextVideo, bool nextAudio,
        List<string> events)
    {
        if (prevVideo == nextVideo && prevAudio == nextAudio)
        {
            return;
        }

        if (nextVideo && !prevVideo)
        {
            events.Add(RemoteBrowserSlotEvents.ReceivingVideo);
        }

        if (nextAudio && !prevAudio)
        {
            events.Add(RemoteBrowserSlotEvents.ReceivingAudio);
        }

        // The aggregate fires only when both are on now and were not both on before, so gaining
        // the second medium triggers it once.
        if (nextVideo && nextAudio && !(prevVideo && prevAudio))
        {
            events.Add(RemoteBrowserSlotEvents.ReceivingAudioVideo);
        }

        var droppedVideo = prevVideo && !nextVideo;
        var droppedAudio = prevAudio && !nextAudio;
        if (droppedVideo)
        {
            events.Add(RemoteBrowserSlotEvents.VideoLost);
        }

        if (droppedAudio)
        {
            events.Add(RemoteBrowserSlotEvents.AudioLost);
        }

        // One aggregate line is added even when video and audio drop on the same tick.
        if (droppedVideo || droppedAudio)
        {
            events.Add(RemoteBrowserSlotEvents.AudioOrVideoLost);
        }
    }

    private sealed class Latch
    {
        public bool Occupied;

        public bool Video;

        public bool Audio;

        public bool PendingVideo;

        public bool PendingAudio;

        public DateTimeOffset VideoSince;

        public DateTimeOffset AudioSince;
    }
}
