using TelreLia.Core.Modules;

namespace TelreLia.Iam;

/// <summary>
/// The built-in roles: "super-admin" holds every permission, "operator" may operate the show
/// ("show:operate"), any other role holds none.
/// </summary>
public sealed class DefaultPermissionService : IPermissionService
{
    public const string SuperAdmin = "super-admin";
    public const string Operator = "operator";
    public const string ShowOperate = "show:operate";

    /// <summary>Whether <paramref name="role"/> holds <paramref name="permission"/>.</summary>
    public bool HasPermission(string role, string permission) => role switch
    {
        SuperAdmin => true,
        Operator => permission == ShowOperate,
        _ => false,
    };
}
