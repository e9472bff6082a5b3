namespace TelreLia.Core.Ai;

/// <summary>
/// Which of a voice endpoint's routes to which audio endpoints are currently soft-disabled,
/// without changing the endpoint's per-session voice-mic/voice-output flags: a stopped
/// session keeps its flags in case it restarts, but a per-route disable (e.g. the voice
/// Intercom page's "send to station" buttons) also takes effect immediately on a running
/// session. Implemented by the voice endpoint; resolved off the endpoint registry by id
/// or name, so a caller turning a route off on a session that isn't running (or doesn't
/// exist) gets false back instead of having to block on setup.
/// </summary>
public interface IVoiceRouteControl
{
    /// <summary>Sets whether <paramref name="sourceIdOrName"/> (one of the endpoint's route
    /// source ids or device names: mic, rx1/rx2, stationSpeaker, operatorOut, returnBus1/2)
    /// transmits. Persists the change and applies it immediately to the endpoint's running
    /// session, if any. Returns false when the endpoint can't be found or isn't a voice
    /// endpoint.</summary>
    bool SetRouteEnabled(string endpointIdOrName, string sourceIdOrName, bool enabled);

    /// <summary>
    /// Stops the endpoint's running voice session (freeing its audio devices) without
    /// changing its persisted per-route enabled flags, so a route whose only reason for
    /// being down was a soft disable comes back exactly as it was on the next start, and
    /// one that was off by its listed default stays off. The graceful "I'm done, release
    /// the audio without closing the app" counterpart to starting a session; a session
    /// that wasn't running is a no-op (returns false).
    /// </summary>
    Task<bool> StopSessionAsync(string endpointIdOrName, CancellationToken ct = default);
}
