/*
 * Applies the HTTPS settings one call at a time. With HTTPS off it clears RuntimeHttpsConfig.
 * Otherwise it resolves the certificate and key paths against the system data directory and
 * test-loads the certificate. It then either hands those paths to RuntimeHttpsConfig or clears it
 * and returns the error. Status records each outcome, and only after a successful bind is every
 * ICloudReconnectable asked to reconnect.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Settings;
using TelreLia.Core.Storage;

namespace TelreLia.Https;

/// <summary>
/// Applies the HTTPS part of the server settings: with HTTPS on, checks that the certificate
/// files load and hands them to <see cref="RuntimeHttpsConfig"/>, which Kestrel binds; with HTTPS
/// off, or when the certificate cannot be used, removes the HTTPS endpoint.
/// </summary>
public sealed class HttpsBindingService : IHttpsBindingService
{
    private readonly IConfigurationRoot _configuration;
    private readonly RuntimeHttpsConfig _runtime;
    private readonly SystemDataDirectory _systemDir;
    private readonly IReadOnlyList<ICloudReconnectable> _cloud;
    private readonly ILogger<HttpsBindingService> _logger;
    /// <summary>
    /// One permit, so concurrent TryApplyAsync calls cannot interleave Clear, Set and the Status
    /// update.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HttpsBindingService(
        IConfigurationRoot configuration,
        RuntimeHttpsConfig runtime,
        SystemDataDirectory systemDir,
        IEnumerable<ICloudReconnectable> cloud,
        ILogger<HttpsBindingService> logger)
    {
        _configuration = configuration;
        _runtime = runtime;
        _systemDir = systemDir;
        // The reconnectable clients are captured once, at construction.
        _cloud = cloud.ToList();
        _logger = logger;
    }

    /// <inheritdoc />
    public HttpsBindingStatus Status { get; private set; } = new(false, 0, "", "");

    /// <inheritdoc />
    public async Task<string?> TryApplyAsync(ServerSettings settings, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!settings.HttpsEnabled)
            {
                _runtime.Clear();
                Status = new HttpsBindingStatus(false, settings.HttpsPort, "", "");
                return null;
            }

            // A relative path resolves under the data root: "cert.pfx" with root /data gives
            // /data/cert.pfx. A blank path gives "", which CheckCertificate reports as unset.
            var certPath = Resolve(settings.HttpsCertPath);
            var keyPath = string.IsNullOrWhiteSpace(settings.HttpsCertKeyPath) ? null : Resolve(settings.HttpsCertKeyPath);
            // An empty password counts as none, which chooses the unencrypted PEM load when a key
            // file is set.
            var password = string.IsNullOrEmpty(settings.HttpsCertPassword) ? null : settings.HttpsCertPassword;
            var error = CheckCertificate(certPath, keyPath, password);
            if (error is not null)
            {
                _runtime.Clear();
                Status = new HttpsBindingStatus(false, settings.HttpsPort, "file", error);
                _logger.LogWarning("HTTPS disabled: {Error}", error);
                return error;
            }

            _runtime.Set(settings.HttpsPort, certPath, keyPath, password);
            Status = new HttpsBindingStatus(true, settings.HttpsPort, "file", "");
            _logger.LogInformation("HTTPS bound on port {Port} ({Url})", settings.HttpsPort,
                _configuration["Kestrel:Endpoints:Https:Url"]);
        }
        finally
        {
            _gate.Release();
        }

        // Reconnects run after the gate is released. Each failure is logged and skipped, so one
        // client cannot stop the others or change the null result.
        foreach (var client in _cloud)
        {
            try
            {
                await client.ReconnectAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cloud reconnect after HTTPS change failed");
            }
        }
        return null;
    }

    private string Resolve(string path)
        => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path, _systemDir.Root);

    /// <summary>
    /// Returns null when the certificate is usable, else a message. Without a key file it loads
    /// PKCS#12 with the optional password. With a key file it loads PEM, using the encrypted form
    /// when a password is set. A certificate without a private key is refused, and any load
    /// exception becomes a message.
    /// </summary>
    private static string? CheckCertificate(string certPath, string? keyPath, string? password)
    {
        if (certPath.Length == 0) return "No HTTPS certificate file is set.";
        if (!File.Exists(certPath)) return $"Certificate file not found: {certPath}";
        if (keyPath is not null && !File.Exists(keyPath)) return $"Certificate key file not found: {keyPath}";
        try
        {
            using var cert = keyPath is null
                ? X509CertificateLoader.LoadPkcs12FromFile(certPath, password)
                : password is null
                    ? X509Certificate2.CreateFromPemFile(certPath, keyPath)
                    : X509Certificate2.CreateFromEncryptedPemFile(certPath, password, keyPath);
            // The test copy is disposed when this method returns; only the paths go on to
            // RuntimeHttpsConfig.
            return cert.HasPrivateKey ? null : "The certificate has no private key.";
        }
        catch (Exception ex)
        {
            return $"Certificate could not be loaded: {ex.Message}";
        }
    }
}
