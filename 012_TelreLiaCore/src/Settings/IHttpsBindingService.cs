namespace TelreLia.Core.Settings;

/// <summary>
/// Applies server settings' TLS/HTTPS config to the running HTTPS admin API bindings.
/// Implemented in the Web
/// module, which owns the cluster runtime's HTTPS JSON-RPC server(s).
/// </summary>
public interface IHttpsBindingService
{
    /// <summary>
    /// Rebinds (or unbinds) the HTTPS admin listeners to match settings: resolves the
    /// configured value (a SHA-256 thumbprint or manual-private-key mode - a manual
    /// PEM inline or an existing ManualKeyRef reference, resolved via ISecretStore) to a live
    /// certificate+key, or, when HttpsEnabled is false (or the thumbprint lookup fails),
    /// to staying/becoming HTTP-only. Returns null on success, otherwise a
    /// user-legible error message for the settings UI.
    /// </summary>
    Task<string?> TryApplyAsync(ServerSettings settings, CancellationToken ct = default);

    /// <summary>What's actually bound right now (as opposed to what settings say).</summary>
    HttpsBindingStatus Status { get; }
}
