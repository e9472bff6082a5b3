namespace TelreLia.Services.Cloud.Tunnel;

/// <summary>
/// The values are fixed explicitly. Changing a number changes how any frame that already uses it is
/// read.
/// </summary>
public enum TunnelChannelType
{
    Control = 0,
    Rpc = 1,
    Stream = 2
}

/// <summary>
/// Numbers fall in bands: control 1–4, RPC 10–11, stream 20–23 and error 99. The gaps leave room
/// for new kinds in each band without renumbering.
/// </summary>
public enum TunnelMessageKind
{
    Hello = 1,
    HelloAck = 2,
    Heartbeat = 3,
    HeartbeatAck = 4,
    RpcRequest = 10,
    RpcResponse = 11,
    StreamOpen = 20,
    StreamData = 21,
    StreamClose = 22,
    StreamError = 23,
    Error = 99
}

/// <summary>
/// Stable method-name constants used in <see cref="TunnelFrame.Method"/> for RPC
/// traffic.
/// </summary>
public static class TunnelRpcMethods
{
    /// <summary>Cloud → on-prem HTTP proxy request.</summary>
    public const string HttpProxy = nameof(HttpProxy);

    /// <summary>Server command.</summary>
    public const string Command = nameof(Command);

    /// <summary>Mint a mobile login code.</summary>
    public const string MintMobileCode = nameof(MintMobileCode);

    /// <summary>Mint a remote-browser invite.</summary>
    public const string MintRemoteBrowserInvite = nameof(MintRemoteBrowserInvite);

    /// <summary>Revoke remote-browser invites.</summary>
    public const string RevokeRemoteBrowserInvites = nameof(RevokeRemoteBrowserInvites);

    /// <summary>Mint an intercom invite.</summary>
    public const string MintIntercomInvite = nameof(MintIntercomInvite);

    /// <summary>Revoke an intercom invite.</summary>
    public const string RevokeIntercomInvite = nameof(RevokeIntercomInvite);

    /// <summary>Forward a CLI command line through the tunnel.</summary>
    public const string Cli = nameof(Cli);

    /// <summary>Notification that the client's local state changed.</summary>
    public const string StateChanged = nameof(StateChanged);
}
