using TelreLia.Core.Storage;

namespace TelreLia.Core.Iam;

/// <summary>
/// A local user of the server: a login name, its password hash and the role it acts under.
/// </summary>
public class UserAccount : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "operator";
}
