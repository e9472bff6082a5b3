using TelreLia.Core.Secrets;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Storage;

namespace TelreLia.Plugins;

/// <summary>
/// Projects <c>autoimage.folder</c>'s SMB password ↔ its persisted
/// secret reference (write boundary + read-time redaction).
/// </summary>
public static class InteractiveFolderSecrets
{
    /// <summary>
    /// Only when <c>folderPath</c> carries an inline password: move it to the
    /// <see cref="InteractiveConfig.FolderPasswordProperty"/> ref, set
    /// <c>folderUsername</c>, store a redacted <c>folderPath</c>.
    /// </summary>
    public static void RedactInPlace(
        Dictionary<string, object?> config,
        Dictionary<string, string> endpointProperties,
        ISecretStore secrets)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(endpointProperties);
        ArgumentNullException.ThrowIfNull(secrets);
        // Anything other than a non-blank string path leaves config and properties untouched.
        if (!config.TryGetValue("folderPath", out var rawPath) || rawPath is not string pathText || string.IsNullOrWhiteSpace(pathText))
        {
            return;
        }
        if (!SmbShareUri.TryParse(pathText, out var share) || share is null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(share.Username))
        {
            config["folderUsername"] = share.Username;
        }
        else if (!config.ContainsKey("folderUsername"))
        {
            config["folderUsername"] = "";
        }

        if (!string.IsNullOrEmpty(share.Password))
        {
            endpointProperties.TryGetValue(InteractiveConfig.FolderPasswordProperty, out var existing);
            // An existing reference is passed back to the store so the same secret is reused; a
            // plaintext or missing value yields a new reference.
            var reuse = SecretRef.IsReference(existing) ? existing : null;
            endpointProperties[InteractiveConfig.FolderPasswordProperty] = secrets.Store(share.Password, reuse);
        }

        // The path is redacted even when no password was present, so the stored form is always the
        // normalised share URL.
        config["folderPath"] = share.ToRedactedSmbUrl();
    }

    /// <summary>Delete the folder-password secret when the endpoint is removed.</summary>
    public static void Delete(EndpointConfig config, ISecretStore secrets)
    {
        // The stored value is passed to the store as-is, without the reference check RedactInPlace
        // applies.
        if (config.Properties.TryGetValue(InteractiveConfig.FolderPasswordProperty, out var refValue))
        {
            secrets.Delete(refValue);
        }
    }
}
