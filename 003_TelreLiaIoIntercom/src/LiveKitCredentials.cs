/*
 * Loads the API key, secret and tenant id from a JSON file in the given directory, or generates
 * random ones and saves them when the file is missing, cannot be parsed or has an empty field.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TelreLia.Io.Intercom;

public sealed class LiveKitCredentials
{
    public required string ApiKey { get; init; }
    public required string ApiSecret { get; init; }
    public required string TenantId { get; init; }

    public static LiveKitCredentials LoadOrCreate(string intercomDataDir)
    {
        Directory.CreateDirectory(intercomDataDir);
        string path = Path.Combine(intercomDataDir, "livekit-credentials.json");
        if (File.Exists(path))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<LiveKitCredentials>(File.ReadAllText(path));
                // A parse failure lands in the catch, and an empty or null field fails this
                // pattern; both fall through to generating new values, which replace the old file.
                if (existing is { ApiKey.Length: > 0, ApiSecret.Length: > 0, TenantId.Length: > 0 }) return existing;
            }
            catch { /* regenerate */ }
        }

        // Hex encoding doubles the byte count: 8 random bytes give a 16-character key suffix, 32
        // give a 64-character secret and 6 give a 12-character tenant id.
        var created = new LiveKitCredentials
        {
            ApiKey = "evlavel_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            ApiSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            TenantId = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
        };
        // Writing a temporary file and then moving it over the target means an interrupted write
        // leaves the .tmp file behind rather than a truncated credentials file.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(created, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
        return created;
    }
}
