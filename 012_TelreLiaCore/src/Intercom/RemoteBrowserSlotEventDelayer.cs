using System.Linq;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Per-press delay tokens for remote-browser slot event buttons.
/// <para>
/// Each Space/button press schedules a fresh 0–N ms wait keyed by
/// (slotId, event, bindingId). A new press for the same key supersedes the
/// previous wait; pressing the inverse transition on the same slot cancels any
/// pending wait before firing so log order matches controller order.
/// </para>
/// </summary>
public sealed class RemoteBrowserSlotEventDelayer
{
    private readonly object _gate = new();
    private readonly Dictionary<(string Slot, string Event, string BindingId), CancellationTokenSource> _pending =
        new();
    private readonly TimeProvider _clock;

    public RemoteBrowserSlotEventDelayer(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Waits delayMs (0 = run now) unless cancelled by a newer press or inverse
    /// transition. Returns false when cancelled — caller must not fire.
    /// </summary>
    public async Task<bool> WaitAsync(string slotId, string eventName, string bindingId, int delayMs, CancellationToken ct = default)
    {
        // Out-of-range delays are clamped first, so a negative value runs now and anything above
        // 5000 ms waits 5000 ms.
        delayMs = RemoteBrowserSlotEvents.ClampDelayMs(delayMs);
        var key = (slotId, eventName, bindingId);
        CancellationTokenSource cts;

        lock (_gate)
        {
            // A newer press on the same key cancels and disposes the older wait, so that caller
            // sees false and never fires.
            CancelKeyLocked(key);
            // Linked to the caller's token, so cancelling ct also ends the wait with false.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _pending[key] = cts;
        }

        if (delayMs <= 0)
        {
            // A zero delay still goes through Finish so the entry it just added does not stay in
            // the map.
            Finish(key, cts);
            return true;
        }

        try
        {
            // Waiting on the injected TimeProvider lets tests drive the delay with a fake clock.
            await Task.Delay(TimeSpan.FromMilliseconds(delayMs), _clock, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // Runs on success and on cancellation, so every path releases the token source.
            Finish(key, cts);
        }
    }

    /// <summary>Cancel pending waits for the opposite edge on the same slot.</summary>
    public void CancelInverse(string slotId, string eventName)
    {
        var inverse = RemoteBrowserSlotEvents.InverseOf(eventName);
        if (inverse is null)
        {
            return;
        }

        lock (_gate)
        {
            // The matches are copied with ToList because CancelKeyLocked removes from the
            // dictionary being enumerated.
            foreach (var k in _pending.Keys
                         .Where(k => string.Equals(k.Slot, slotId, StringComparison.Ordinal)
                                     && string.Equals(k.Event, inverse, StringComparison.Ordinal))
                         .ToList())
            {
                CancelKeyLocked(k);
            }
        }
    }

    /// <summary>
    /// Caller must hold _gate. A missing key is a no-op, so a repeated cancel is harmless.
    /// </summary>
    private void CancelKeyLocked((string Slot, string Event, string BindingId) key)
    {
        if (!_pending.Remove(key, out var cts))
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch
        {
            // Already disposed.
        }

        cts.Dispose();
    }

    private void Finish((string Slot, string Event, string BindingId) key, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            // Only removes the entry if it is still this call's source; a newer press may already
            // have replaced it under the same key.
            if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, cts))
            {
                _pending.Remove(key);
            }
        }

        cts.Dispose();
    }
}
