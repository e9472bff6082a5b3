/*
 * Implements IVoiceRouteControl by finding a VoiceLlmEndpoint by id or name through
 * AiPromptGateway.Find and forwarding the call to it; when nothing is found, both methods answer
 * false instead of throwing.
 */
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai;

namespace TelreLia.Api.Ai;

/// <summary>Turns routes of <c>voice-llm</c> endpoints, found by id or name, on and off.</summary>
public sealed class VoiceRouteControl : IVoiceRouteControl
{
    /// <summary>
    /// Searched again on every call; nothing is cached here.
    /// </summary>
    private readonly IEndpointRegistry _endpoints;

    public VoiceRouteControl(IEndpointRegistry endpoints) => _endpoints = endpoints;

    /// <inheritdoc />
    public bool SetRouteEnabled(string endpointIdOrName, string sourceIdOrName, bool enabled)
        => AiPromptGateway.Find<VoiceLlmEndpoint>(_endpoints, endpointIdOrName)?.SetRouteEnabled(sourceIdOrName, enabled) ?? false;

    /// <inheritdoc />
    public Task<bool> StopSessionAsync(string endpointIdOrName, CancellationToken ct = default)
        => AiPromptGateway.Find<VoiceLlmEndpoint>(_endpoints, endpointIdOrName)?.StopSessionAsync(ct) ?? Task.FromResult(false);
}
