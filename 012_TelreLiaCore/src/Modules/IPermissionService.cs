/*
 * Answers whether a role holds a permission, both named by strings.
 */
namespace TelreLia.Core.Modules;

public interface IPermissionService
{
    bool HasPermission(string role, string permission);
}
