/*
 * Defines the tunnel's wire vocabulary. Each message is a TunnelFrame tagged with a channel and a
 * kind; Id pairs RPC requests with responses and heartbeats with acks, StreamId names a stream,
 * and Payload carries free-form JSON. TunnelHello and TunnelHelloAck are the handshake payloads
 * exchanged on the control channel.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.Services.Cloud.Tunnel;

public enum TunnelChannelType
{
    Control,
    Rpc,
    Stream
}

public enum TunnelMessageKind
{
    Hello,
    HelloAck,
    Heartbeat,
    HeartbeatAck,
    RpcRequest,
    RpcResponse,
    StreamOpen,
    StreamData,
    StreamClose,
    StreamError
}

public sealed class TunnelFrame
{
    public TunnelChannelType Channel { get; set; }
    public TunnelMessageKind Kind { get; set; }
    public string? Id { get; set; }
    public string? StreamId { get; set; }
    public JsonElement? Payload { get; set; }
}

public sealed class TunnelHello
{
    public string NodeId { get; set; } = "";
    public string ProtocolVersion { get; set; } = "1";
    public string ClientVersion { get; set; } = "";
    public string BackendPublicKeyPem { get; set; } = "";
    public List<string> Capabilities { get; set; } = new();
}

public sealed class TunnelHelloAck
{
    public string NodeId { get; set; } = "";
    public string ProtocolVersion { get; set; } = "1";
    public string SessionId { get; set; } = "";
    public string CloudSessionPublicKeyPem { get; set; } = "";
}
