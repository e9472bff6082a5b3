using System.Text.Json;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// Everything one voice conversation needs from its host: the declaration-backed capabilities, the shared
/// AI session manager, and the callbacks a local-audio transport supplies (upstream session
/// factory, local output sink).
/// </summary>
public sealed class VoiceConversationContext
{
    public required string EndpointId { get; init; }

    public required string EndpointName { get; init; }

    public required VoiceLlmEndpointOptions Options { get; init; }

    public required SupervisorConfig SupervisorConfig { get; init; }

    public required AiSessionManager Sessions { get; init; }

    public required IAiEventBus Events { get; init; }

    public required IToolCatalog ToolCatalog { get; init; }

    public required IToolInvoker ToolInvoker { get; init; }

    /// <summary>Optional structured endpoint message log; null keeps message logging inert.</summary>
    public IEndpointMessageLog? MessageLog { get; init; }

    /// <summary>
    /// A factory rather than a value, so the policy is read each time it is needed.
    /// </summary>
    public required Func<ToolPolicy> ToolPolicy { get; init; }

    /// <summary>
    /// Optional long-term <see cref="AgentMemory"/> for the conversation.
    /// </summary>
    public AgentMemory? Memory { get; init; }

    /// <summary>Optional callback invoked when the memory has been updated.</summary>
    public Func<CancellationToken, Task>? MemoryUpdated { get; init; }

    public required ILogger Logger { get; init; }

    /// <summary>Creates an upstream session from the effective upstream config.</summary>
    public required Func<JsonElement, IVoiceUpstreamSession> UpstreamFactory { get; init; }

    /// <summary>Optional local output sink.</summary>
    public Action<byte[]>? PushLocalOutput { get; init; }

    /// <summary>Optional flush of the local output sink.</summary>
    public Action? FlushLocalOutput { get; init; }

    /// <summary>Optional hook when opening upstream throws.</summary>
    public Action<Exception>? SessionOpenFailed { get; init; }
}
