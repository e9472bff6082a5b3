namespace TelreLia.Core.Ai;

/// <summary>
/// Composes an AI Conversation Endpoint prompt from its profile
/// (endpoint.aiConversation.getPromptParts) and owns the per-conversation history the
/// conversation actions use. Resolved by IAiConversationEndpoint instances; implemented
/// in Web (ModuleRegistry). Null until the AI module boots.
/// </summary>
public interface IAiPromptGateway
{
    /// <summary>
    /// Sends <paramref name="message"/>/<paramref name="attachments"/> to the endpoint's
    /// configured model. <paramref name="conversation"/> selects which of the endpoint's
    /// PersistentConversations to use: named ones keep their own history (tracking edits
    /// to that conversation), null/empty uses an ephemeral per-call session that neither
    /// reads nor writes any persisted history.
    /// </summary>
    Task<AiPromptResult> PromptAsync(string endpointIdOrName, string message, IReadOnlyList<AiPromptAttachment>? attachments = null, string? conversation = null, CancellationToken ct = default);

    /// <summary>
    /// Cancels in-flight prompts for the endpoint and returns how many were aborted; zero means
    /// nothing was running.
    /// </summary>
    int Abort(string endpointIdOrName);

    /// <summary>Clears one conversation's history immediately (or on the next prompt
    /// start if one is running): a throwaway Transcript name, a named
    /// PersistentConversation's own transcript, or the endpoint's single-conversation
    /// transcript when name is null/empty.</summary>
    void ResetConversation(string endpointIdOrName, string? conversation);
}
