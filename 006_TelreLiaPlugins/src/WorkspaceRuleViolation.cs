namespace TelreLia.Plugins;

/// <summary>Structure-rule violation: the plugin's global
/// no-mass-delete and role-directory rules, shared by the live agent and REST
/// file routes.</summary>
public sealed class WorkspaceRuleViolation
{
    /// <summary>
    /// Code is a short machine-readable key such as "invalid-path". SuggestedPath is optional and
    /// stays null when no alternative path is offered.
    /// </summary>
    public WorkspaceRuleViolation(string code, string message, string? suggestedPath = null)
    {
        Code = code;
        Message = message;
        SuggestedPath = suggestedPath;
    }

    public string Code { get; }

    public string Message { get; }

    public string? SuggestedPath { get; }
}

public sealed class PluginWorkspaceRuleException : Exception
{
    /// <summary>
    /// The violation's message becomes the exception message, so callers can report either one.
    /// </summary>
    public PluginWorkspaceRuleException(WorkspaceRuleViolation violation)
        : base(violation.Message)
    {
        Violation = violation;
    }

    public WorkspaceRuleViolation Violation { get; }
}
