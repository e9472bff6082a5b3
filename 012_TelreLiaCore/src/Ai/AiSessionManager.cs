/*
 * Tracks cancellable AI runs in memory, grouped by endpoint id. Start registers a session under a
 * fresh GUID key. Complete or Fail later records the outcome, and the Abort methods request
 * cancellation through the session's Cts. Each mutation raises Changed with the affected endpoint
 * id. Finished sessions are pruned only when a new run starts, which keeps the newest 20 per
 * endpoint.
 */
using System.Collections.Concurrent;
using System.Linq;
using TelreLia.Core.Commands;

namespace TelreLia.Core.Ai;

/// <summary>Cancellable model/script runs, held in memory only.</summary>
public sealed class AiSessionManager
{
    /// <summary>
    /// Limit on finished sessions kept per endpoint; sessions whose State is "running" are excluded
    /// from the count.
    /// </summary>
    private const int RecentPerEndpoint = 20;
    /// <summary>
    /// Keyed by session Id and holds both running and finished sessions until TrimFinished removes
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<string, AiSessionInfo> _sessions = new();

    /// <summary>Presence/activity changed for the given endpoint.</summary>
    public event Action<string>? Changed;

    /// <summary>Register a running operation and return the handle; its token is the run's CancellationToken.</summary>
    public AiSessionInfo Start(string endpointId, string kind, string label)
    {
        // Labels over 120 characters are cut to 120 plus an ellipsis, so a 150-character label is
        // stored as 121 characters.
        var s = new AiSessionInfo
        {
            Id = Guid.NewGuid().ToString("N"),
            EndpointId = endpointId,
            Kind = kind,
            Label = label.Length > 120 ? label[..120] + "…" : label,
        };
        _sessions[s.Id] = s;
        // Pruning happens only here, so finished sessions pile up until the endpoint's next Start.
        TrimFinished(endpointId);
        Changed?.Invoke(endpointId);
        return s;
    }

    public void Complete(AiSessionInfo session, string? responsePreview = null, int? promptTokens = null, int? completionTokens = null)
    {
        session.State = "completed";
        session.EndedAt = DateTime.UtcNow;
        // Previews over 200 characters become 200 plus an ellipsis; null or shorter previews are
        // stored unchanged.
        session.ResponsePreview = responsePreview is { Length: > 200 } p ? p[..200] + "…" : responsePreview;
        session.PromptTokens = promptTokens;
        session.CompletionTokens = completionTokens;
        Changed?.Invoke(session.EndpointId);
    }

    public void Fail(AiSessionInfo session, string error)
    {
        // If cancellation was already requested, the failure is recorded as "aborted". Abort
        // itself never changes State; the run's Fail call does.
        session.State = session.Cts.IsCancellationRequested ? "aborted" : "failed";
        session.Error = error;
        session.EndedAt = DateTime.UtcNow;
        Changed?.Invoke(session.EndpointId);
    }

    /// <summary>Cancel a running session. False when the id is unknown or the run is already over.</summary>
    public bool Abort(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var s) || s.State != "running") return false;
        // An ObjectDisposedException from Cancel is ignored, and Changed still fires and true is
        // returned.
        try { s.Cts.Cancel(); } catch (ObjectDisposedException) { }
        Changed?.Invoke(s.EndpointId);
        return true;
    }

    public int AbortAllForEndpoint(string endpointId)
    {
        var n = 0;
        foreach (var s in _sessions.Values)
            if (s.EndpointId == endpointId && s.State == "running")
            {
                // n counts only sessions whose Cancel did not throw. Changed fires once, and only
                // when n is above zero.
                try { s.Cts.Cancel(); n++; } catch (ObjectDisposedException) { }
            }
        if (n > 0) Changed?.Invoke(endpointId);
        return n;
    }

    public int AbortAll()
    {
        var n = 0;
        // Distinct endpoint set, so Changed fires once per endpoint that had a cancelled session.
        var endpoints = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in _sessions.Values)
            if (s.State == "running")
            {
                try { s.Cts.Cancel(); n++; endpoints.Add(s.EndpointId); } catch (ObjectDisposedException) { }
            }
        foreach (var ep in endpoints) Changed?.Invoke(ep);
        return n;
    }

    /// <summary>
    /// Null for unknown ids, including sessions already pruned.
    /// </summary>
    public AiSessionInfo? Get(string sessionId) => _sessions.TryGetValue(sessionId, out var s) ? s : null;

    /// <summary>Running sessions first, then the most recent finished ones.</summary>
    public IReadOnlyList<AiSessionInfo> GetForEndpoint(string endpointId)
    {
        // The snapshot lists running sessions oldest first, then finished ones newest first, using
        // EndedAt or else StartedAt.
        var all = _sessions.Values.Where(s => s.EndpointId == endpointId).ToList();
        return all.Where(s => s.State == "running").OrderBy(s => s.StartedAt)
            .Concat(all.Where(s => s.State != "running").OrderByDescending(s => s.EndedAt ?? s.StartedAt))
            .ToList();
    }

    /// <summary>Keep at most <see cref="RecentPerEndpoint"/> finished sessions per endpoint (running ones are never pruned).</summary>
    private void TrimFinished(string endpointId)
    {
        // ToList materializes the sorted list before any removal. Every finished session past the
        // newest 20 is removed and its token source disposed.
        foreach (var old in _sessions.Values
                     .Where(s => s.EndpointId == endpointId && s.State != "running")
                     .OrderByDescending(s => s.EndedAt ?? s.StartedAt)
                     .Skip(RecentPerEndpoint).ToList())
        {
            _sessions.TryRemove(old.Id, out _);
            old.Cts.Dispose();
        }
    }
}
