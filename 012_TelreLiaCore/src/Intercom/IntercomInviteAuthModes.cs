/*
 * Names the invite authentication modes and maps any input, trimmed and case-insensitive, onto one
 * of them, with null or unknown text becoming anonymous.
 */
namespace TelreLia.Core.Intercom;

public static class IntercomInviteAuthModes
{
    public const string Anonymous = "anonymous";
    public const string Name = "name";
    public const string Password = "password";
    public const string Sso = "sso";

    public static string Normalize(string? mode) =>
        mode?.Trim().ToLowerInvariant() switch
        {
            Name => Name,
            Password => Password,
            Sso => Sso,
            _ => Anonymous,
        };
}
