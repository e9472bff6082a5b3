using Microsoft.Extensions.Hosting;
using TelreLia.Core.Decks;

namespace TelreLia.Api;

/// <summary>
/// Renders dynamic deck pages through the page providers and, while running, relays each
/// provider's page invalidations as <see cref="PagesInvalidated"/>.
/// </summary>
public sealed class DeckDynamicPageService : IHostedService
{
    private readonly IReadOnlyList<IDeckPageProvider> _providers;
    private readonly Dictionary<IDeckPageProvider, Action<IReadOnlyList<string>>> _relays = new();

    public DeckDynamicPageService(IEnumerable<IDeckPageProvider> providers)
    {
        _providers = providers.ToList();
    }

    /// <summary>Raised with the provider id and the page ids it invalidated (empty = all its pages).</summary>
    public event Action<string, IReadOnlyList<string>>? PagesInvalidated;

    /// <summary>Every registered page provider.</summary>
    public IReadOnlyList<IDeckPageProvider> Providers => _providers;

    /// <summary>The provider whose id is <paramref name="providerId"/>, or null.</summary>
    public IDeckPageProvider? GetProvider(string providerId) =>
        _providers.FirstOrDefault(p => p.Id == providerId);

    /// <summary>
    /// Renders the dynamic page <paramref name="pageRef"/> names (provider = InstanceId, page =
    /// PluginPageId) for a rows x cols surface; null when the ref is static, the provider is
    /// unknown or the provider has no such page.
    /// </summary>
    public async Task<DeckPage?> RenderAsync(DeckPageRef pageRef, int rows, int cols, CancellationToken ct = default)
    {
        if (!pageRef.IsDynamic || pageRef.PluginPageId is null) return null;
        var provider = GetProvider(pageRef.InstanceId!);
        if (provider is null) return null;
        return await provider.RenderPageAsync(pageRef.PluginPageId, rows, cols, ct);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var provider in _providers)
        {
            var providerId = provider.Id;
            Action<IReadOnlyList<string>> relay = pageIds => PagesInvalidated?.Invoke(providerId, pageIds);
            _relays[provider] = relay;
            provider.PagesInvalidated += relay;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var (provider, relay) in _relays) provider.PagesInvalidated -= relay;
        _relays.Clear();
        return Task.CompletedTask;
    }
}
