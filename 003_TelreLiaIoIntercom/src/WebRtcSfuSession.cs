namespace TelreLia.Io.Intercom;

/// <summary>Where to reach a resolved LiveKit server and how to mint join tokens for it.</summary>
public sealed class WebRtcSfuSession
{
    private readonly LiveKitTokenService _tokens;

    public WebRtcSfuSession(string websocketUrl, LiveKitTokenService tokens, WebRtcServerEndpoint? localServer)
    {
        WebsocketUrl = websocketUrl;
        _tokens = tokens;
        LocalServer = localServer;
    }

    /// <summary>True when the server runs on this node.</summary>
    public bool IsLocal => LocalServer is not null;

    /// <summary>The local server endpoint; null for a server on another node.</summary>
    public WebRtcServerEndpoint? LocalServer { get; }

    /// <summary>Signal URL to connect a room to.</summary>
    public string WebsocketUrl { get; }

    /// <summary>Mints a join token for <paramref name="identity"/> in <paramref name="room"/>.</summary>
    public Task<string> MintTokenAsync(string identity, string room, LiveKitGrantOptions grant, string? displayName,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_tokens.GenerateToken(identity, room, grant, displayName));
    }
}
