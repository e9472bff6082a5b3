namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Stable string discriminators for <see cref="CloudAuditLog.Kind"/>, kept in one place so the
/// emitters agree on spellings.
/// </summary>
public static class CloudAuditKinds
{
    /// <summary>
    /// These values are stored in audit rows. Renaming one splits old and new entries under
    /// different kinds.
    /// </summary>
    public const string Mcp = "mcp";
    public const string Webhook = "webhook";
    public const string ConsoleProxy = "console-proxy";
}
