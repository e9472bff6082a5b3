/*
 * Declares one async, cancellable hook that receives an updated ToolPolicy.
 */
namespace TelreLia.Core.Ai;

public interface IToolPolicyHost
{
    Task UpdateToolPolicyAsync(ToolPolicy policy, CancellationToken ct = default);
}
