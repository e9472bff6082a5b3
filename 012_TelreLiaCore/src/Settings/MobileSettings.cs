using System.Collections.Generic;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Settings;

/// <summary>
/// Persisted as a single row with Id "mobile".
/// </summary>
public class MobileSettings : IHasId
{
    // Singleton row "mobile" — same shape as ServerSettings.
    public string Id { get; set; } = "mobile";

    // Master switch for authentication on the mobile API.
    public bool RequireAuth { get; set; } = false;

    // Endpoint Ids that mobile-driven actions are allowed to dispatch to.
    // Empty (the default) means "any enabled endpoint".
    public List<string> AllowedVoiceLlmEndpointIds { get; set; } = new();

    // Enable mDNS advertising of `_evlavel._tcp.local` from this server, so
    // mobile clients can discover the endpoint without the user typing the
    // IP. On by default.
    public bool MdnsEnabled { get; set; } = true;

    // Interval in milliseconds between deck-text render ticks. 250 ms gives
    // smooth-feeling countdowns.
    public int DeckRenderIntervalMs { get; set; } = 250;

    /// <summary>
    /// The endpoint list is copied into a new list so edits to the clone's allowed Ids never change
    /// this instance. Every other member is a value type or string.
    /// </summary>
    public MobileSettings Clone()
        => new MobileSettings
        {
            Id = Id,
            RequireAuth = RequireAuth,
            AllowedVoiceLlmEndpointIds = new List<string>(AllowedVoiceLlmEndpointIds),
            MdnsEnabled = MdnsEnabled,
            DeckRenderIntervalMs = DeckRenderIntervalMs
        };
}
