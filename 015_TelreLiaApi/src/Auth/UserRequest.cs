namespace TelreLia.Api.Auth;

/// <summary>
/// Body of the user routes: all three on create (role defaults to "operator"); on update a null
/// password or role is left as it is.
/// </summary>
public sealed record UserRequest(string? Username, string? Password, string? Role);
