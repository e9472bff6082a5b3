/*
 * Turns a duration label into an expiry time counted from the current UTC clock.
 */
namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Expiry choices for minted keys. Blank, <c>unlimited</c>, <c>none</c> and
/// <c>never</c> mean no expiry.
/// </summary>
public static class McpKeyDurations
{
    public static readonly string[] Allowed = { "1h", "1d", "7d", "14d", "30d", "60d", "90d", "1y", "unlimited" };

    public static bool TryResolve(string? duration, out DateTimeOffset? expiresAt)
    {
        expiresAt = null;
        if (string.IsNullOrWhiteSpace(duration)) return true;

        // Input " 7D " becomes "7d" and yields now plus seven days.
        var normalized = duration.Trim().ToLowerInvariant();
        // These three words, like blank input, succeed and leave expiresAt null, meaning no
        // expiry.
        if (normalized is "unlimited" or "none" or "never") return true;

        var now = DateTimeOffset.UtcNow;
        expiresAt = normalized switch
        {
            "1h" => now.AddHours(1),
            "1d" => now.AddDays(1),
            "7d" => now.AddDays(7),
            "14d" => now.AddDays(14),
            "30d" => now.AddDays(30),
            "60d" => now.AddDays(60),
            "90d" => now.AddDays(90),
            "1y" => now.AddYears(1),
            _ => null,
        };
        // An unknown label such as "2w" falls to null, so the result is false.
        return expiresAt.HasValue;
    }
}
