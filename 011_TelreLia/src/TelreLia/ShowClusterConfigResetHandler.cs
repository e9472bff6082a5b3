/*
 * Wipes a node's local show and endpoint configuration when it joins a cluster, then re-seeds show
 * state. It first removes every stored endpoint through the endpoint lifecycle service. It then
 * deletes each show subfolder and the manifest file, and finally re-runs manifest migration and
 * boot initialisation. Failures at each stage are logged and the reset carries on, so the method
 * can finish with only part of the old state removed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelreLia.Api.ShowLifecycle;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Storage;
using TelreLia.Io;

namespace TelreLia;

/// <summary>
/// Cluster join: drop local show/endpoint config but keep membership credentials (identity key, gRPC certs).
/// </summary>
internal sealed class ShowClusterConfigResetHandler : IClusterConfigResetHandler
{
    private readonly SystemDataDirectory _systemDir;
    private readonly ShowManifestStore _showManifest;
    private readonly ShowLifecycleService _showLifecycle;
    private readonly IEndpointConfigStore _endpointConfigs;
    private readonly IEndpointLifecycleService _endpointLifecycle;
    private readonly ILogger<ShowClusterConfigResetHandler> _logger;

    public ShowClusterConfigResetHandler(
        SystemDataDirectory systemDir,
        ShowManifestStore showManifest,
        ShowLifecycleService showLifecycle,
        IEndpointConfigStore endpointConfigs,
        IEndpointLifecycleService endpointLifecycle,
        ILogger<ShowClusterConfigResetHandler> logger)
    {
        _systemDir = systemDir;
        _showManifest = showManifest;
        _showLifecycle = showLifecycle;
        _endpointConfigs = endpointConfigs;
        _endpointLifecycle = endpointLifecycle;
        _logger = logger;
    }

    public async Task ResetLocalConfigAsync(CancellationToken ct = default)
    {
        _logger.LogWarning("Cluster join: resetting local show/config (membership credentials preserved)");

        // Disconnect live endpoints before wiping on-disk config.
        try
        {
            var endpoints = await _endpointConfigs.LoadAllAsync().ConfigureAwait(false);
            foreach (var cfg in endpoints)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // A failure on one endpoint is logged at debug level and the loop moves on to
                    // the next endpoint.
                    await _endpointLifecycle.RemoveEndpointAsync(cfg.Id, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not remove endpoint {Id} during cluster reset", cfg.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // Reached if loading the endpoint list fails or the cancellation check above throws;
            // the reset still goes on to delete the show folders.
            _logger.LogWarning(ex, "Endpoint wipe during cluster reset was incomplete");
        }

        var showsRoot = _systemDir.ShowsRoot;
        if (Directory.Exists(showsRoot))
        {
            // Only subdirectories are removed; loose files under the shows root stay, apart from
            // the manifest deleted below.
            foreach (var dir in Directory.EnumerateDirectories(showsRoot))
            {
                // Cancellation here is not caught, so the reset stops with some folders already
                // deleted.
                ct.ThrowIfCancellationRequested();
                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete show folder {Dir}", dir);
                }
            }

            // The manifest is only deleted when the shows root directory exists.
            var manifestPath = _systemDir.ManifestPath;
            if (File.Exists(manifestPath))
            {
                try
                {
                    File.Delete(manifestPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete show manifest");
                }
            }
        }

        try
        {
            // Migration runs before boot initialisation; if either throws, the warning is logged
            // and the method still returns normally.
            _showManifest.EnsureMigratedAndReady();
            await _showLifecycle.InitializeAtBootAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-reset show re-seed failed; member will pull desired state from leader");
        }
    }
}
