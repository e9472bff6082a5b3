/*
 * Holds whether a channel requires authentication and which roles are allowed.
 */
namespace TelreLia.Core.Intercom;

public class IntercomChannelSecurity
{
    public bool RequireAuth { get; set; }
    public List<string> AllowedRoles { get; set; } = new();
}
