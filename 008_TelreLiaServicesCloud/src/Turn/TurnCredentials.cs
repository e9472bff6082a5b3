namespace TelreLia.Services.Cloud.Turn;

/// <summary>
/// TURN 服务器凭证
/// </summary>
public sealed record TurnCredentials(
    string Username,
    string Password,
    string[] Uris,
    string? Realm,
    long ExpiresAtUnix);
