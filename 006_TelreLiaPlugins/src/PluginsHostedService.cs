using TelreLia.Io;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Plugins;

/// <summary>
/// Registiert die Plugin-Endpunktprovider beim <see cref="EndpointRegistry"/> — allerdings erst, sobald der
/// HTTP-Host bereits läuft (<see cref="IHostApplicationLifetime.ApplicationStarted"/>). Das verschiebt den Start
/// der Plugin-Bibliothek bewusst in den Hintergrund nach dem Hochfahren; ein Fehler beim Laden wird protokolliert.
/// </summary>
public sealed class PluginsHostedService : IHostedService
{
    private readonly PluginManager _manager;
    private readonly EndpointRegistry _registry;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<PluginsHostedService> _logger;

    public PluginsHostedService(PluginManager manager, EndpointRegistry registry, IHostApplicationLifetime lifetime,
        ILogger<PluginsHostedService> logger)
    {
        _manager = manager;
        _registry = registry;
        _lifetime = lifetime;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before the background load starts means a change raised during EnsureLoaded
        // still triggers a re-registration.
        _manager.PluginsChanged += OnPluginsChanged;
        // The load runs on the thread pool so the ApplicationStarted callback returns at once; the
        // discarded task means failures surface only through the catch in LoadAfterHttpStart.
        _lifetime.ApplicationStarted.Register(() => _ = Task.Run(LoadAfterHttpStart));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing stops re-registration during shutdown; a load already running in the
        // background is not cancelled.
        _manager.PluginsChanged -= OnPluginsChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nach jeder Änderung der Plugin-Bibliothek werden die aktuellen Provider erneut bei der Registry angemeldet.
    /// </summary>
    private void OnPluginsChanged(object? sender, EventArgs e) => RegisterProviders();

    private void LoadAfterHttpStart()
    {
        try
        {
            _manager.EnsureLoaded();
            RegisterProviders();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Plugin library load failed after HTTP startup");
        }
    }

    /// <summary>
    /// Registration happens both after the first load and on every change, so RegisterProvider is
    /// called repeatedly with the same providers.
    /// </summary>
    private void RegisterProviders()
    {
        foreach (var provider in _manager.GetProviders())
        {
            _registry.RegisterProvider(provider);
        }
    }
}
