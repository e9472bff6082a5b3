/*
 * Caller context for a command. Unset fields default to a system super-admin user on the api
 * surface.
 */
namespace TelreLia.Core.Commands;

public class ShowContext
{
    public string UserId { get; init; } = "system";
    public string Username { get; init; } = "system";
    public string Role { get; init; } = "super-admin";
    public string? SessionId { get; init; }
    public string Surface { get; init; } = "api";
    public TelreLia.Core.Ai.ToolPolicy? ToolPolicy { get; init; }
    
    /// <summary>
    /// Shared instance that differs from the defaults only by using the surface "internal".
    /// </summary>
    public static readonly ShowContext System = new()
    {
        UserId = "system",
        Username = "system",
        Role = "super-admin",
        Surface = "internal"
    };
}
