namespace TelreLia.Core.Ai;

/// <summary>
/// Endpoint-to-AI event channel. An AI endpoint publishes
/// events here; the ModuleContext.Ai.SubscribeEvents host surface routes matching,
/// AI-mode/enabled/trust/policy-filtered, rate-limited events to script subscribers.
/// </summary>
public interface IAiEventBus
{
    /// <summary>
    /// Raised for every published event; filtering by AI mode, trust, policy and rate limit happens
    /// in the subscriber surface, not here.
    /// </summary>
    event EventHandler<AiEvent> EventReceived;
    /// <summary>
    /// payload is passed by reference as given, so a publisher should not mutate it after
    /// publishing.
    /// </summary>
    void Publish(string endpointId, string eventId, Dictionary<string, object> payload);
}
