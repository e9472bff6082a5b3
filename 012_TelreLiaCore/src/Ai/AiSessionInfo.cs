using System;
using System.Threading;
using System.Text.Json.Serialization;

namespace TelreLia.Core.Ai;

/// <summary>
/// One AI run and its progress: identity, state, timing, token counts and a cancellation source.
/// </summary>
public sealed class AiSessionInfo
{
    public required string Id { get; init; }
    public required string EndpointId { get; init; }
    public required string Kind { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Fixed in UTC when the object is built; it cannot be set by callers.
    /// </summary>
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    /// <summary>Starts as "running".</summary>
    public string State { get; set; } = "running";
    public DateTime? EndedAt { get; set; }
    public string? Error { get; set; }
    public string? ResponsePreview { get; set; }
    public int? PromptTokens { get; set; }
    public int? CompletionTokens { get; set; }
    public int ToolCalls { get; set; }
    /// <summary>
    /// Each session has its own source, so cancelling one run leaves the other runs going.
    /// </summary>
    [JsonIgnore]
    public CancellationTokenSource Cts { get; } = new();
}
