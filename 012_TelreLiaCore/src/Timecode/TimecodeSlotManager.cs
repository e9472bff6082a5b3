using System.Collections.Concurrent;

namespace TelreLia.Core.Timecode;

/// <summary>
/// Manages timecode slots - creation, lookup, update.
/// </summary>
public class TimecodeSlotManager
{
    private readonly ConcurrentDictionary<string, TimecodeSlot> _slots = new();
    /// <summary>
    /// Serialises slot-number assignment; lookups and RemoveSlot do not take it.
    /// </summary>
    private readonly object _numberLock = new();

    /// <summary>Invoked when a slot is created, renamed, or otherwise updated.</summary>
    public event EventHandler<TimecodeSlot>? SlotUpdated;

    /// <summary>Invoked when a slot is removed, with its ID.</summary>
    public event EventHandler<string>? SlotDeleted;

    /// <summary>Invoked when slot's timecode needs to be broadcast (new timecode value).</summary>
    public event EventHandler<TimecodeSlot>? TimecodeUpdated;

    /// <summary>Invoked when a slot automation point fires.</summary>
    public event EventHandler<TimecodeAutoPointTriggeredEventArgs>? AutoPointTriggered;

    /// <summary>All slots ordered by slot number.</summary>
    public IEnumerable<TimecodeSlot> Slots => _slots.Values.OrderBy(s => s.SlotNumber);

    /// <summary>Removes all slots (for server shutdown).</summary>
    public void ClearAll()
    {
        // No SlotDeleted events are raised.
        lock (_numberLock)
        {
            _slots.Clear();
        }
    }

    /// <summary>Creates a slot, assigning the next available slot number.</summary>
    /// <param name="slot">Optional pre-configured slot; if null, creates default slot.</param>
    public TimecodeSlot AddSlot(TimecodeSlot? slot = null)
    {
        slot ??= new TimecodeSlot();
        lock (_numberLock)
        {
            var usedNumbers = _slots.Values.Select(s => s.SlotNumber).ToHashSet();
            // A caller's positive number is kept if unused. Otherwise the lowest free number from
            // 1 is taken, so gaps are filled; with 1, 2 and 4 in use the slot gets 3.
            if (slot.SlotNumber <= 0 || usedNumbers.Contains(slot.SlotNumber))
            {
                int next = 1;
                while (usedNumbers.Contains(next)) next++;
                slot.SlotNumber = next;
            }
            // A slot with the same Id is replaced.
            _slots[slot.Id] = slot;
        }
        // Raised after the lock is released.
        SlotUpdated?.Invoke(this, slot);
        return slot;
    }

    /// <summary>Creates and adds a new slot with the given name and frame rate.</summary>
    /// <param name="name">Slot display name.</param>
    /// <param name="frameRate">Initial frame rate (may be changed later).</param>
    /// <param name="primarySource">Primary timecode source (default: internal).</param>
    public TimecodeSlot CreateSlot(string name, FrameRate frameRate, string primarySource = "internal")
    {
        var slot = new TimecodeSlot
        {
            Name = name,
            FrameRate = frameRate,
            PrimarySource = primarySource
        };
        return AddSlot(slot);
    }

    /// <summary>Deletes slot by ID. Returns true if slot was found and removed.</summary>
    public bool RemoveSlot(string slotId)
    {
        // Numbers of the remaining slots are not compacted; the next AddSlot reuses the gap.
        if (_slots.TryRemove(slotId, out _))
        {
            SlotDeleted?.Invoke(this, slotId);
            return true;
        }
        return false;
    }

    /// <summary>Gets slot by ID, or null if not found.</summary>
    public TimecodeSlot? GetSlot(string slotId)
        => _slots.TryGetValue(slotId, out var slot) ? slot : null;

    /// <summary>Gets slot by number (1-based), or null if not found.</summary>
    public TimecodeSlot? GetByNumber(int slotNumber)
        => _slots.Values.FirstOrDefault(s => s.SlotNumber == slotNumber);

    /// <summary>Get slot by number (convenience wrapper).</summary>
    public TimecodeSlot? GetSlotByNumber(int slotNumber) => GetByNumber(slotNumber);

    /// <summary>Notify subscribers that a slot has been updated (persist + broadcast).</summary>
    public void UpdateSlot(TimecodeSlot slot) => SlotUpdated?.Invoke(this, slot);

    /// <summary>Creates a deep copy of a slot (triggers subscribers). Returns null if not found.</summary>
    public TimecodeSlot? DuplicateSlot(string slotId)
    {
        var source = GetSlot(slotId);
        if (source == null) return null;
        var clone = source.Clone();
        // The clone arrives with slot number 0 and so takes the lowest free number.
        return AddSlot(clone);
    }

    /// <summary>Applies external timecode to a slot (LTC/ArtNet input),
    /// potentially starting following mode and broadcasting update.</summary>
    /// <param name="slot">Target slot to update.</param>
    /// <param name="tc">External timecode value.</param>
    /// <param name="frameRate">Source frame rate.</param>
    public void ApplyExternalTimecode(TimecodeSlot slot, Timecode tc, FrameRate frameRate)
    {
        slot.CurrentTimecode = tc;
        // The slot takes the source's frame rate on every update.
        slot.FrameRate = frameRate;
        slot.UpdatedAt = DateTime.UtcNow;

        // Only a stopped slot switches to Following; a paused slot stays paused while its timecode
        // keeps updating. Only SlotUpdated is raised, not TimecodeUpdated.
        if (slot.State == SlotState.Stopped)
        {
            slot.State = SlotState.Following;
            slot.SyncStatus = SyncStatus.Synced;
        }
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Advance all playing slots by one frame (called each frame tick by host service).</summary>
    public void AdvancePlayingSlots()
    {
        // Enumerating the concurrent dictionary tolerates slots added or removed during the tick.
        foreach (var (_, slot) in _slots)
        {
            // Following or externally sourced slots are never advanced here; their time comes from
            // ApplyExternalTimecode.
            if (slot.State == SlotState.Playing && slot.IsInternalSource)
            {
                var previous = slot.CurrentTimecode;
                slot.AdvanceFrame();
                // Runs after the advance and before the broadcasts, so an auto point's pause or
                // stop goes out in the same update.
                EvaluateAutoPoints(slot, previous);
                // Broadcast timecode update
                TimecodeUpdated?.Invoke(this, slot);
                SlotUpdated?.Invoke(this, slot);
            }
        }
    }

    /// <summary>Step a slot forward/backward by N frames (scrub controls).</summary>
    /// <param name="slot">Target slot.</param>
    /// <param name="frames">Positive = forward, negative = backward.</param>
    public void AdvanceSlotFrames(TimecodeSlot slot, int frames)
    {
        var previous = slot.CurrentTimecode;
        // Stepping back clamps at 00:00:00:00, as NudgeSlotTimecode does.
        slot.CurrentTimecode = frames < 0
            ? slot.CurrentTimecode.SubtractFrames(-frames, slot.FrameRate)
            : slot.CurrentTimecode.AddFrames(frames, slot.FrameRate);
        slot.UpdatedAt = DateTime.UtcNow;
        // Only forward steps on a playing internal slot can fire auto points.
        if (frames > 0 && slot.State == SlotState.Playing && slot.IsInternalSource)
            EvaluateAutoPoints(slot, previous);
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Start a slot by ID (begins advancing from current timecode).</summary>
    public void StartSlot(string slotId)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return;
        slot.Start();
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Stop a slot by ID. Optionally reset timecode to zero.</summary>
    /// <param name="slotId">Target slot.</param>
    /// <param name="reset">If true, reset timecode to 00:00:00:00.</param>
    public void StopSlot(string slotId, bool reset = false)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return;
        slot.Stop(reset);
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Pause a slot by ID (freezes current timecode).</summary>
    public void PauseSlot(string slotId)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return;
        slot.Pause();
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Jump a slot to an exact timecode value.</summary>
    /// <param name="slotId">Target slot.</param>
    /// <param name="tc">Target timecode.</param>
    public void GotoTimecode(string slotId, Timecode tc)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return;
        slot.SetTimecode(tc);
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Reorder slots by assigning sequential slot numbers (1, 2, 3, ...) from provided IDs.</summary>
    /// <param name="orderedIds">Ordered list of slot IDs. Unknown IDs are ignored.</param>
    public void ReorderSlots(IEnumerable<string> orderedIds)
    {
        lock (_numberLock)
        {
            var orderedList = orderedIds.ToList();
            int nextNumber = 1;
            var assigned = new HashSet<string>();

            // A repeated ID is renumbered and uses up a number each time, e.g. ["a","a"] leaves a
            // at 2 and the rest start at 3. No SlotUpdated is raised for the new numbers.
            foreach (var id in orderedList)
            {
                if (_slots.TryGetValue(id, out var slot))
                {
                    slot.SlotNumber = nextNumber++;
                    assigned.Add(id);
                }
            }

            // Assign remaining slots (not in orderedIds) after the specified ones
            foreach (var slot in _slots.Values.Where(s => !assigned.Contains(s.Id)).OrderBy(s => s.SlotNumber))
                slot.SlotNumber = nextNumber++;
        }
    }

    /// <summary>Resolve a slot reference (ID, number, or name) to a TimecodeSlot.
    /// Falls back to first slot if ref is null/empty. Returns null if not found.</summary>
    public TimecodeSlot? ResolveSlot(string? slotRef)
    {
        // Null or empty resolves to the lowest-numbered slot, or null when there are none.
        if (string.IsNullOrEmpty(slotRef))
            return _slots.Values.OrderBy(s => s.SlotNumber).FirstOrDefault();

        // Lookup order is ID, then number, then name, so a name made of digits that equals another
        // slot's number resolves to that slot.
        if (_slots.TryGetValue(slotRef, out var byId))
            return byId;

        if (int.TryParse(slotRef, out var num))
        {
            var byNum = GetByNumber(num);
            if (byNum != null) return byNum;
        }

        // With repeated names, the first match in dictionary order wins, which is not slot-number
        // order.
        return _slots.Values.FirstOrDefault(s => s.Name.Equals(slotRef, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adjust slot's current timecode by a signed number of seconds (nudge left/right).</summary>
    /// <param name="slotId">Target slot.</param>
    /// <param name="seconds">Positive = forward, negative = backward.</param>
    public void NudgeSlotTimecode(string slotId, double seconds)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return;
        double fps = slot.FrameRate.Fps;
        // Math.Round rounds to even at the midpoint: 0.5 s at 25 fps is 12.5 frames and becomes
        // 12. Backward nudges clamp at zero; forward ones wrap at 24 hours.
        int frames = (int)Math.Round(seconds * fps);
        if (frames > 0)
            slot.CurrentTimecode = slot.CurrentTimecode.AddFrames(frames, slot.FrameRate);
        else if (frames < 0)
            slot.CurrentTimecode = slot.CurrentTimecode.SubtractFrames(-frames, slot.FrameRate);
        slot.UpdatedAt = DateTime.UtcNow;
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>Re-broadcast current timecode to all outputs (single update push).</summary>
    public void PingTimecode(TimecodeSlot slot) => TimecodeUpdated?.Invoke(this, slot);

    /// <summary>Jump to a named preset position within a slot, then start or stop it per the preset behavior.</summary>
    /// <param name="slotId">Target slot.</param>
    /// <param name="presetId">Preset ID to recall. Returns false if not found.</param>
    public bool JumpToPreset(string slotId, string presetId)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return false;
        var preset = slot.Presets.FirstOrDefault(p => p.Id == presetId);
        if (preset == null) return false;
        slot.SetTimecode(preset.Timecode);
        // Any behavior other than JumpAndPlay stops the slot at the preset time and marks it
        // offline.
        if (preset.Behavior == PresetBehavior.JumpAndPlay)
            slot.Start();
        else
            slot.Stop();
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
        return true;
    }

    /// <summary>Change slot frame rate. Invoked when slot switches between input sources with different rates.</summary>
    public bool SetSlotFrameRate(string slotId, FrameRate frameRate)
    {
        var slot = GetSlot(slotId);
        if (slot == null) return false;
        // The stored fields are kept, so a frame value can exceed the new rate, e.g. frame 29
        // after switching to 24 fps; IsValid then returns false. No TimecodeUpdated is raised.
        slot.FrameRate = frameRate;
        slot.UpdatedAt = DateTime.UtcNow;
        SlotUpdated?.Invoke(this, slot);
        return true;
    }

    /// <summary>Snap a slot's current timecode to the nearest interval boundary (e.g., every 5 seconds).</summary>
    /// <param name="slotId">Target slot.</param>
    /// <param name="intervalSeconds">Snap interval in seconds (e.g., 5 = snap to 00:00:05:00, 00:00:10:00, etc.).</param>
    /// <param name="direction">1 = snap forward to next interval, -1 = snap backward, 0 = ignore.</param>
    /// <param name="rewindToleranceMs">When snapping backward, if already within this many ms of the interval, snap to previous.</param>
    public void SnapSlotTimecode(string slotId, int intervalSeconds, int direction, int rewindToleranceMs = 500)
    {
        // A non-positive interval or zero direction leaves the slot unchanged and raises nothing.
        if (intervalSeconds <= 0 || direction == 0) return;
        var slot = GetSlot(slotId);
        if (slot == null) return;
        // ToMilliseconds truncates, so the remainder is measured from the truncated value.
        long totalMs = slot.CurrentTimecode.ToMilliseconds(slot.FrameRate);
        long intervalMs = intervalSeconds * 1000L;
        // Example with a 5 s interval: at 12.3 s, snapped is 10000 and the remainder 2300, so
        // backward goes to 10 s and forward to 15 s. At 10.2 s the remainder 200 is within 500, so
        // backward goes to 5 s.
        long snapped = (totalMs / intervalMs) * intervalMs;
        long remainder = totalMs - snapped;
        long newMs;
        if (direction < 0)
        {
            // Snap backward: if close to interval boundary, go back to previous one
            newMs = remainder <= rewindToleranceMs ? Math.Max(0, snapped - intervalMs) : snapped;
        }
        else
        {
            // Snap forward: always go to next interval boundary
            newMs = snapped + intervalMs;
        }
        // FromTimeSpan truncates to whole frames, and a forward snap past 24 hours wraps.
        slot.SetTimecode(Timecode.FromTimeSpan(TimeSpan.FromMilliseconds(newMs), slot.FrameRate));
        TimecodeUpdated?.Invoke(this, slot);
        SlotUpdated?.Invoke(this, slot);
    }

    /// <summary>
    /// Fires at most one point per call: the earliest enabled point with previous &lt; target ≤
    /// current. A point exactly at the previous frame does not fire again, and later points crossed
    /// in the same step are not acted on.
    /// </summary>
    private void EvaluateAutoPoints(TimecodeSlot slot, Timecode previous)
    {
        var previousFrame = previous.ToFrameNumber(slot.FrameRate);
        var currentFrame = slot.CurrentTimecode.ToFrameNumber(slot.FrameRate);
        // Backward moves and the wrap at midnight give a smaller frame number, so nothing fires.
        if (currentFrame <= previousFrame) return;

        var point = slot.AutoPoints
            .Where(p => p.Enabled)
            .OrderBy(p => p.Timecode.ToFrameNumber(slot.FrameRate))
            .FirstOrDefault(p =>
            {
                var target = p.Timecode.ToFrameNumber(slot.FrameRate);
                return previousFrame < target && target <= currentFrame;
            });
        if (point == null) return;

        // Any action other than Stop pauses the slot.
        if (point.Action == AutoPointAction.Stop)
            slot.Stop();
        else
            slot.Pause();
        // Raised after the state change, so listeners see the slot already paused or stopped.
        AutoPointTriggered?.Invoke(this, new TimecodeAutoPointTriggeredEventArgs(slot, point));
    }
}

/// <summary>
/// Carries the slot and point objects themselves, not copies.
/// </summary>
public sealed class TimecodeAutoPointTriggeredEventArgs : EventArgs
{
    public TimecodeAutoPointTriggeredEventArgs(TimecodeSlot slot, TimecodeAutoPoint point)
    {
        Slot = slot;
        Point = point;
    }

    public TimecodeSlot Slot { get; }
    public TimecodeAutoPoint Point { get; }
}
