using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Saved recipe for workspace (non-deck) contribute mixes. Persists only the
/// toggles; inputs + origin are hardware-derived at sync time so the mix never
/// freezes against a transient NDI source name or display topology.
/// </summary>
public sealed class WebRtcContributorRecipe : IHasId
{
    /// <summary>
    /// Every instance defaults to the same id, so a store keyed by id holds a single default recipe
    /// unless ids are set.
    /// </summary>
    public string Id { get; set; } = "default";

    /// <summary>When true, add all singleton NDI workspace sources as live inputs.</summary>
    public bool AutoNdi { get; set; } = true;

    /// <summary>
    /// Explicit NDI ingests to also merge (deduplicated against auto).
    /// </summary>
    public List<string> NdiIngestIds { get; set; } = [];

    /// <summary>
    /// Audio ingests to include.
    /// </summary>
    public List<string> AudioIngestIds { get; set; } = [];

    /// <summary>
    /// Source id of the recipe's IFB audio input, when one is selected.
    /// </summary>
    public string? IfbAudioSourceId { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
