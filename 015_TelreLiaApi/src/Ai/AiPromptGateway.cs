using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai;

namespace TelreLia.Api.Ai;

/// <summary>
/// Prompts <c>llm</c> endpoints found in the registry by id or name, for the <c>llm.*</c>
/// commands, Lua's <c>show.llm</c> and the AI routes.
/// </summary>
public sealed class AiPromptGateway : IAiPromptGateway
{
    private readonly IEndpointRegistry _endpoints;
    private readonly AiSessionManager _sessions;

    public AiPromptGateway(IEndpointRegistry endpoints, AiSessionManager sessions)
    {
        _endpoints = endpoints;
        _sessions = sessions;
    }

    /// <inheritdoc />
    public async Task<AiPromptResult> PromptAsync(string endpointIdOrName, string message, IReadOnlyList<AiPromptAttachment>? attachments = null, string? conversation = null, CancellationToken ct = default)
    {
        if (Find<LlmEndpoint>(_endpoints, endpointIdOrName) is not { } llm)
        {
            return new AiPromptResult(false, null, $"LLM endpoint '{endpointIdOrName}' not found");
        }
        var response = await llm.SendAsync(
            message,
            attachments?.Select(a => new LlmAttachment(a.Url ?? "", a.Path ?? "")).ToList(),
            string.IsNullOrEmpty(conversation) ? null : conversation,
            ct);
        return new AiPromptResult(response.Ok, response.Text, response.Error);
    }

    /// <inheritdoc />
    public int Abort(string endpointIdOrName)
        => Find<LlmEndpoint>(_endpoints, endpointIdOrName) is { } llm ? _sessions.AbortAllForEndpoint(llm.Id) : 0;

    /// <summary>Clears a named conversation; without a name nothing is stored, so nothing is cleared.</summary>
    public void ResetConversation(string endpointIdOrName, string? conversation)
    {
        if (!string.IsNullOrEmpty(conversation) && Find<LlmEndpoint>(_endpoints, endpointIdOrName) is { } llm)
        {
            llm.ResetConversation(conversation);
        }
    }

    /// <summary>The endpoint of type <typeparamref name="T"/> with that id, else the first with that name.</summary>
    internal static T? Find<T>(IEndpointRegistry endpoints, string idOrName) where T : class, IShowEndpoint
        => endpoints.GetById(idOrName) as T
           ?? endpoints.GetAll().OfType<T>().FirstOrDefault(e => string.Equals(e.Name, idOrName, StringComparison.OrdinalIgnoreCase));
}
