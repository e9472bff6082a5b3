using TelreLia.Core.Endpoints;

namespace TelreLia.Plugins;

/// <summary>The endpoint provider of one endpoint of an installed plugin; its instances are <see cref="PluginEndpoint"/>s.</summary>
public sealed class PluginEndpointProvider : IEndpointProvider
{
    private readonly PluginManager _manager;

    internal PluginEndpointProvider(PluginManager manager, string pluginId, string endpointId)
    {
        _manager = manager;
        PluginId = pluginId;
        EndpointId = endpointId;
    }

    public string PluginId { get; }
    public string EndpointId { get; }

    public string ProviderType => PluginManager.BuildProviderType(PluginId, EndpointId);

    public EndpointKind Kind =>
        Enum.TryParse<EndpointKind>(_manager.FindVersion(PluginId)?.Manifest.FindEndpoint(EndpointId)?.Kind, true, out var kind)
            ? kind
            : EndpointKind.Bidirectional;

    /// <summary>The plugin's name, with the endpoint id for a non-default endpoint.</summary>
    public string DisplayName
    {
        get
        {
            var name = _manager.FindVersion(PluginId)?.Manifest.Name ?? PluginId;
            return EndpointId == PluginManifest.DefaultEndpointId ? name : $"{name} ({EndpointId})";
        }
    }

    public Task<IShowEndpoint> CreateAsync(string name, Dictionary<string, object> config, CancellationToken ct = default) =>
        Task.FromResult<IShowEndpoint>(_manager.CreateInstance(PluginId, EndpointId, name, config));

    /// <summary>Plugin endpoints are configured by hand; nothing is discovered.</summary>
    public Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<DiscoveredDevice>>(Array.Empty<DiscoveredDevice>());
}
