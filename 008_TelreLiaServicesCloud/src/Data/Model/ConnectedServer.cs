/*
 * Describes one connected server record in the ConnectedServers collection: its key and node ids,
 * addresses, hostname, version and capabilities, connect and heartbeat times, optional LiveKit
 * ports and show details, session keys as PEM text, and a version counter.
 */
using TelreLia.Services.Cloud.Data.Attributes;

namespace TelreLia.Services.Cloud.Data.Model;

[CloudCollection("ConnectedServers", IdNaming = CloudIdNaming.Custom)]
public class ConnectedServer : ICloudEntity
{
    /// <summary>
    /// Id starts empty rather than as a new guid, unlike most other models here, so the caller has
    /// to set it.
    /// </summary>
    public string Id { get; set; } = "";
    public string ServerKeyId { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string? LastSeenIp { get; set; }
    public string InternalBaseUrl { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string TelreLiaVersion { get; set; } = "";
    public string[] Capabilities { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Both timestamps default to the UTC time the object is created.
    /// </summary>
    public DateTimeOffset ConnectedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastHeartbeat { get; set; } = DateTimeOffset.UtcNow;
    public int? LiveKitPort { get; set; }
    public int? LiveKitTcpPort { get; set; }
    public string? ShowId { get; set; }
    public string? ShowName { get; set; }
    public string? SessionId { get; set; }
    public string? CloudSessionPublicKeyPem { get; set; }
    public string? CloudSessionPrivateKeyPem { get; set; }
    public string? OnPremSessionPublicKeyPem { get; set; }
    public long Version { get; set; }
}
