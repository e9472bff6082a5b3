/*
 * Builds the plugin catalog by joining the manager's installed plugins with the live instances in
 * the endpoint registry. For each plugin it derives one provider type per manifest endpoint and
 * gathers the registry's instances of those providers.
 */
using Microsoft.Extensions.Logging;
using TelreLia.Io;

namespace TelreLia.Plugins;

/// <summary>The installed plugins together with their live instances in the endpoint registry.</summary>
public sealed class PluginCatalogService
{
    private readonly PluginManager _manager;
    private readonly EndpointRegistry _registry;
    private readonly ILogger<PluginCatalogService> _logger;

    public PluginCatalogService(PluginManager manager, EndpointRegistry registry, ILogger<PluginCatalogService> logger)
    {
        _manager = manager;
        _registry = registry;
        _logger = logger;
    }

    /// <summary>One entry per installed plugin, ordered by plugin id.</summary>
    public IReadOnlyList<PluginCatalogEntry> GetCatalog()
    {
        var catalog = new List<PluginCatalogEntry>();
        // GetInstalled reads the plugins from disk on first use and yields each plugin's newest
        // version sorted by id, which sets the catalog's order.
        foreach (var installed in _manager.GetInstalled())
        {
            var manifest = installed.Manifest;
            // A default endpoint gives "plugin:{id}"; any other gives "plugin:{id}:{endpointId}".
            var providerTypes = manifest.EndpointIds
                .Select(endpointId => PluginManager.BuildProviderType(manifest.Id, endpointId))
                .ToList();
            // Ids from all of the plugin's endpoints are sorted together ordinally, so they are
            // not grouped by endpoint.
            var instanceIds = providerTypes
                .SelectMany(_registry.GetByProvider)
                .Select(e => e.Id)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            catalog.Add(new PluginCatalogEntry(manifest.Id, manifest.Name, installed.Version, installed.Signed,
                installed.SignedByKeyId, providerTypes, instanceIds));
        }
        _logger.LogDebug("Plugin catalog: {Count} plugin(s)", catalog.Count);
        return catalog;
    }
}
