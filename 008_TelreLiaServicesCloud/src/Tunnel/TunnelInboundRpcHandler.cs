/*
 * Answers RPC requests that a connected server sends over its tunnel, acting for that connection's
 * server key. Attach installs a handler that unpacks the frame's method and payload and passes
 * them, with the connection's key id, to HandleAsync. HandleAsync switches on the method name,
 * builds the matching request type and calls the mobile-code, remote-browser or intercom invite
 * service. Each branch returns a plain object as the reply. Checks made here, such as an unknown
 * method or a missing id, come back as an object with an error field rather than as an exception.
 */
using System.Text.Json;
using TelreLia.Services.Cloud.IntercomInvites;
using TelreLia.Services.Cloud.Mobile;
using TelreLia.Services.Cloud.RemoteBrowser;
using Microsoft.Extensions.Logging;

namespace TelreLia.Services.Cloud.Tunnel;

/// <summary>
/// Dispatches named RPC methods that TelreLia sends over the tunnel
/// control channel (e.g. mint a mobile code, mint a remote-browser invite).
/// </summary>
public sealed class TunnelInboundRpcHandler
{
    private readonly MobileCodeService _mobile;
    private readonly RemoteBrowserInviteService _remoteBrowser;
    private readonly IntercomInviteService _intercomInvites;
    private readonly ILogger<TunnelInboundRpcHandler> _logger;

    public TunnelInboundRpcHandler(
        MobileCodeService mobile,
        RemoteBrowserInviteService remoteBrowser,
        IntercomInviteService intercomInvites,
        ILogger<TunnelInboundRpcHandler> logger)
    {
        _mobile = mobile;
        _remoteBrowser = remoteBrowser;
        _intercomInvites = intercomInvites;
        _logger = logger;
    }

    /// <summary>
    /// Answers the connection's inbound RPC frames here; a request frame's payload is
    /// <c>{ method, payload }</c>, as <see cref="TunnelConnection.RequestRpcAsync"/> writes it.
    /// </summary>
    public void Attach(TunnelConnection connection) =>
        connection.InboundRpcHandler = async (frame, ct) =>
            frame.Payload is { ValueKind: JsonValueKind.Object } p
                ? await HandleAsync(connection.ServerKeyId,
                    p.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "",
                    p.TryGetProperty("payload", out var a) ? a : default, ct)
                : new { error = "Invalid RPC request" };

    /// <summary>
    /// Method names match case-sensitively, since a C# string switch compares ordinally. Anything
    /// unmatched falls to the default branch, including the empty name Attach passes when the
    /// method property is absent.
    /// </summary>
    public async Task<object> HandleAsync(
        string serverKeyId,
        string method,
        JsonElement args,
        CancellationToken ct)
    {
        switch (method)
        {
            case "MintMobileCode":
            {
                // A missing payload (Undefined, which Attach passes by default) or a JSON null
                // gives a request with default properties. Otherwise the payload is deserialized
                // with the shared tunnel options, so property names match case-insensitively. A
                // payload that does not fit the type throws out of HandleAsync instead of becoming
                // an error reply.
                var req = args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? new MintMobileCodeRequest()
                    : JsonSerializer.Deserialize<MintMobileCodeRequest>(args, TunnelJson.Options)
                      ?? new MintMobileCodeRequest();

                var result = await _mobile.MintAsync(
                    serverKeyId,
                    req.DisplayName,
                    req.Scopes,
                    ct);
                // A null result is the service's signal for offline or failed mint. Only the code
                // from the returned pair is used.
                if (result is null)
                {
                    return new { error = "Server offline or mint failed" };
                }
                var (code, _) = result.Value;
                // ExpiresAt is computed here as the current time plus MobileCodeService.CodeTtl,
                // not read from the mint result.
                return new MintMobileCodeResponse
                {
                    Code = code,
                    ExpiresAt = DateTimeOffset.UtcNow.Add(MobileCodeService.CodeTtl),
                    DeepLink = _mobile.BuildDeepLink(code),
                };
            }

            case "MintRemoteBrowserInvite":
            {
                // Follows the same empty-payload rule as above. The service's response object is
                // returned unchanged as the reply.
                var req = args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? new MintRemoteBrowserInviteRequest()
                    : JsonSerializer.Deserialize<MintRemoteBrowserInviteRequest>(args, TunnelJson.Options)
                      ?? new MintRemoteBrowserInviteRequest();
                return await _remoteBrowser.MintAsync(serverKeyId, req, ct);
            }

            case "RevokeRemoteBrowserInvites":
            {
                var req = args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? new RevokeRemoteBrowserInvitesRequest()
                    : JsonSerializer.Deserialize<RevokeRemoteBrowserInvitesRequest>(args, TunnelJson.Options)
                      ?? new RevokeRemoteBrowserInvitesRequest();
                // A blank or whitespace slot id is rejected before the service is called, so
                // revocation never runs for an empty slot.
                if (string.IsNullOrWhiteSpace(req.SlotId))
                {
                    return new { error = "slotId is required" };
                }
                var revoked = await _remoteBrowser.RevokeForSlotAsync(serverKeyId, req.SlotId, ct);
                // revoked carries whatever RevokeForSlotAsync returned, alongside ok.
                return new { ok = true, revoked };
            }

            case "MintIntercomInvite":
            {
                var req = args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? new MintIntercomInviteRequest()
                    : JsonSerializer.Deserialize<MintIntercomInviteRequest>(args, TunnelJson.Options)
                      ?? new MintIntercomInviteRequest();
                // The intercom service's response is returned unchanged as the reply.
                return await _intercomInvites.MintAsync(serverKeyId, req, ct);
            }

            case "RevokeIntercomInvite":
            {
                var req = args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? new RevokeIntercomInviteRequest()
                    : JsonSerializer.Deserialize<RevokeIntercomInviteRequest>(args, TunnelJson.Options)
                      ?? new RevokeIntercomInviteRequest();
                // Applies the same pre-check as slot revocation, this time to the invite id.
                if (string.IsNullOrWhiteSpace(req.InviteId))
                {
                    return new { error = "inviteId is required" };
                }
                var revoked = await _intercomInvites.RevokeAsync(serverKeyId, req.InviteId, ct);
                return new { ok = true, revoked };
            }

            case TunnelRpcMethods.StateChanged:
                // A one-way notification: the server does not await the reply.
                return new { ok = true };

            default:
                // The unknown name is logged with the calling key and echoed back in the error
                // text.
                _logger.LogWarning("Unknown inbound RPC {Method} from {ServerKeyId}", method, serverKeyId);
                return new { error = "Unknown method '" + method + "'" };
        }
    }
}
