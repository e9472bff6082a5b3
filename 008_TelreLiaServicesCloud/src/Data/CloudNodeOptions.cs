using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.Services.Cloud.Data;

public enum CloudNodeRole
{
    None,
    Hop,
    Storage
}

public sealed class CloudNodeOptions
{
    public const string SectionName = "CloudNode";

    public CloudNodeRole Role { get; set; } = CloudNodeRole.None;

    /// <summary>Stable logical node name; auto-generated on first startup when empty.</summary>
    public string NodeId { get; set; } = "";

    /// <summary>Storage base URL for hop→storage proxy (no trailing slash).</summary>
    public string StorageBaseUrl { get; set; } = "";

    /// <summary>
    /// Idempotent: a non-blank NodeId is kept; otherwise it becomes the lowercased machine name
    /// plus eight hex characters, e.g. "relay01-3f9a0c1b".
    /// </summary>
    public void EnsureNodeId()
    {
        if (!string.IsNullOrWhiteSpace(NodeId))
            return;
        NodeId = Environment.MachineName.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N")[..8];
    }
}
