namespace TelreLia.Services.Cloud.Data;

/// <summary>
/// Helpers for the string settings kept in <see cref="Model.CloudProviderConfig"/> documents.
/// </summary>
public static class CloudProviders
{
    /// <summary>
    /// True for "true", "1", "yes" and "on" in any case, surrounding blanks ignored; anything else,
    /// null included, is false.
    /// </summary>
    public static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var v = value.Trim();
        return v == "1"
               || v.Equals("true", StringComparison.OrdinalIgnoreCase)
               || v.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || v.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}
