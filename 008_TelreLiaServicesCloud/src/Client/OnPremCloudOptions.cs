namespace TelreLia.Services.Cloud.Client;

/// <summary>
/// On-Prem app user connection settings for linking this server to the cloud.
/// Bound from the <see cref="SectionName"/> configuration section.
///
/// Placement: this type lives in the Tools/Interfaces/Client DLL (below the
/// plugin layer) so <c>TelreLia</c>'s host DLL can
/// reference it for static config binding without dragging
/// in the rest of the cloud plugin.
/// </summary>
public class OnPremCloudOptions
{
    /// <summary>Config section name. Kept here rather than in the feature
    /// plugin so the host self-register service can bind without depending
    /// on the feature plugin (which lives in a higher layer).</summary>
    public const string SectionName = "Cloud";

    /// <summary>Effective cloud switch, resolved at runtime by the host.</summary>
    public bool Enabled { get; set; }

    /// <summary>Cloud URL. Required when <see cref="Enabled"/> is true. Default
    /// is the shipped cloud URL; empty
    /// means "not configured" and the on-prem server will skip cloud
    /// registration silently.</summary>
    public string Url { get; set; } = "https://cloud.relay.example";

    /// <summary>Raw on-prem Cloud server-key value from ServerKeys.CloudConfig.
    /// Used by Integration and legacy tests as an existing-key override before
    /// minting a new key.</summary>
    public string ServerKey { get; set; } = "";

    /// <summary>Direct local tool adapter API this server registers with Cloud MCP.</summary>
    public string LoopbackBaseUrl { get; set; } = "http://127.0.0.1:7474";

    /// <summary>Bearer token the cloud MCP tool layer sends when forward-proxying
    /// to this on-prem's tool adapter. Null means no token is sent.</summary>
    public string? McpBearerToken { get; set; }

    /// <summary>Local proxy/tunnel port for this linked
    /// TelreLia LiveKit endpoint.</summary>
    public int? LiveKitPort { get; set; }

    /// <summary>Local proxy/tunnel port for this linked
    /// TelreLia LiveKit TCP endpoint.</summary>
    public int? LiveKitTcpPort { get; set; }

    /// <summary>Optional active show id reported by TelreLia for established
    /// Cloud sessions.</summary>
    public string? ShowId { get; set; }

    /// <summary>Optional active show name reported by TelreLia for established
    /// Cloud sessions.</summary>
    public string? ShowName { get; set; }
}
