/*
 * Serves the endpoint routes by joining two sources: configs saved in IEndpointConfigStore and
 * live instances in IEndpointRegistry, so a saved config with no running endpoint and a running
 * endpoint with no saved config are both listed. Create checks the provider type, reshapes the
 * properties, saves the config, reopens the endpoint when it auto-starts and is assigned to this
 * node, and then publishes the configs to the cluster; delete publishes too. Most routes answer
 * 404 only when neither the store nor the registry knows the id. Each lookup reloads every stored
 * config through FindAsync, and Describe builds each reply from whichever side exists.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Secrets;
using TelreLia.Io;
using TelreLia.Io.Surfaces;
using TelreLia.Plugins;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/endpoints</c>: the stored endpoint configs with the live state of their
/// endpoints; saving, starting, stopping and removing them, their health and their recent log
/// lines. Every change of the stored configs is published to the cluster.
/// </summary>
public static class EndpointEndpoints
{
    public static void Map(WebApplication app)
    {
        var endpoints = app.MapGroup("/api/v1/endpoints");

        endpoints.MapGet("", async (IEndpointConfigStore store, IEndpointRegistry registry, IEndpointLifecycleService lifecycle) =>
        {
            // Saved configs come first, in store order, each paired with its live endpoint if one
            // is running.
            var configs = await store.LoadAllAsync();
            var stored = configs.Select(c => Describe(c, registry.GetById(c.Id), lifecycle));
            // Registry endpoints that match no saved config by id are added after them, described
            // from the endpoint alone.
            var unstored = registry.GetAll()
                .Where(e => configs.All(c => c.Id != e.Id))
                .Select(e => Describe(null, e, lifecycle));
            return Results.Ok(stored.Concat(unstored).ToList());
        });

        endpoints.MapGet("/{id}", async (string id, IEndpointConfigStore store, IEndpointRegistry registry, IEndpointLifecycleService lifecycle) =>
        {
            var config = await FindAsync(store, id);
            var endpoint = registry.GetById(id);
            // A saved config whose endpoint was never created here still answers 200, with isOpen
            // false and no live fields.
            return config is null && endpoint is null ? Results.NotFound() : Results.Ok(Describe(config, endpoint, lifecycle));
        });

        // The posted id is used as given; only an empty or blank id gets a new one.
        endpoints.MapPost("", async (EndpointConfig body, IEndpointConfigStore store, IEndpointRegistry registry,
            IEndpointLifecycleService lifecycle, IEndpointFactory factory, IClusterDesiredStatePublisher publisher,
            PluginManager plugins, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.ProviderType) || !factory.SupportedProviderTypes.Contains(body.ProviderType))
                return Results.BadRequest(new { error = $"Unsupported endpoint provider type '{body.ProviderType}'." });

            // The properties are copied into a case-insensitive map, so keys that differ only by
            // case collapse into one entry and the one enumerated later wins.
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in body.Properties ?? new Dictionary<string, string>())
                properties[key] = value;
            // The pin helper works on nullable values, so the map is copied into a nullable form
            // and converted back, and any entry left null is dropped.
            if (body.ProviderType.StartsWith("streamdeck-", StringComparison.Ordinal))
            {
                // Only the hash and salt of a PIN are stored; the plain code never reaches the file.
                var withPin = properties.ToDictionary(kv => kv.Key, kv => (string?)kv.Value, StringComparer.OrdinalIgnoreCase);
                // A non-null result is an error message; the request fails with 400 before
                // anything is saved.
                if (SurfacePin.HashPlainPinInPlace(withPin) is { } pinError)
                    return Results.BadRequest(new { error = pinError });
                properties = withPin.Where(kv => kv.Value is not null)
                    .ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.OrdinalIgnoreCase);
            }

            // The "N" format gives 32 hex digits without hyphens.
            var id = string.IsNullOrWhiteSpace(body.Id) ? Guid.NewGuid().ToString("N") : body.Id;
            // The plugin id is the text between the first and second colon, so "plugin:quiz:extra"
            // looks up "quiz"; an unknown plugin, or one with no interactive section, gets no key.
            if (body.ProviderType.StartsWith("plugin:", StringComparison.Ordinal)
                && plugins.FindVersion(body.ProviderType.Split(':')[1])?.Manifest.Interactive is not null)
            {
                // An interactive instance's projector key is made on create and kept on every later save;
                // a posted key is not taken.
                properties[InteractiveConfig.KeyProperty] = (await store.LoadAllAsync()).FirstOrDefault(c => c.Id == id)?
                    .Properties?.GetValueOrDefault(InteractiveConfig.KeyProperty)
                    ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            }

            // Fields not named here come from the body; a blank name falls back to the provider
            // type.
            var config = body with
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(body.Name) ? body.ProviderType : body.Name,
                Properties = properties,
            };
            // The config is saved before any open is tried, so it stays saved and published even
            // when opening fails.
            await store.SaveAsync(config);

            string? openError = null;
            // Nothing is opened unless the config auto-starts and is assigned to this node.
            if (config.AutoStart && lifecycle.IsAssignedToThisNode(config))
            {
                try
                {
                    // A running instance is replaced so the saved settings take effect.
                    if (lifecycle.GetManagedEndpoint(config.Id) is { IsOpen: true })
                        await lifecycle.CloseEndpointAsync(config.Id, ct);
                    await lifecycle.OpenEndpointAsync(config, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Only the message is kept; cancellation is not caught and propagates.
                    openError = ex.Message;
                }
            }

            await publisher.PublishEndpointConfigsAsync(ct);
            var described = Describe(config, registry.GetById(config.Id), lifecycle);
            // A failed open still returns the saved endpoint, inside a 400 next to the error.
            return openError is null ? Results.Ok(described) : Results.BadRequest(new { error = openError, endpoint = described });
        });

        endpoints.MapDelete("/{id}", async (string id, IEndpointConfigStore store, IEndpointRegistry registry,
            IEndpointLifecycleService lifecycle, IClusterDesiredStatePublisher publisher, ISecretStore secrets,
            CancellationToken ct) =>
        {
            var config = await FindAsync(store, id);
            // 404 only when the id is neither saved nor running.
            if (config is null && registry.GetById(id) is null)
                return Results.NotFound();
            // Removal goes through the lifecycle service even when only a running endpoint exists.
            await lifecycle.RemoveEndpointAsync(id, ct);
            // Folder secrets are removed only when a saved config exists to name them.
            if (config is not null) InteractiveFolderSecrets.Delete(config, secrets);
            await publisher.PublishEndpointConfigsAsync(ct);
            return Results.NoContent();
        });

        endpoints.MapPost("/{id}/start", async (string id, IEndpointConfigStore store, IEndpointRegistry registry,
            IEndpointLifecycleService lifecycle, CancellationToken ct) =>
        {
            var config = await FindAsync(store, id);
            var endpoint = registry.GetById(id);
            if (config is null && endpoint is null)
                return Results.NotFound();
            // Only a saved config is checked for its node; an endpoint known only to the registry
            // skips this check.
            if (config is not null && !lifecycle.IsAssignedToThisNode(config))
                return Results.BadRequest(new { error = $"Endpoint '{id}' is assigned to node '{config.AssignedNodeId}'." });
            try
            {
                // A saved config is opened through the lifecycle service, which returns the
                // endpoint; otherwise the registry instance is opened directly.
                if (config is not null)
                    endpoint = await lifecycle.OpenEndpointAsync(config, ct);
                else
                    await endpoint!.OpenAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The error reply describes the registry's state as it is after the failure.
                return Results.BadRequest(new { error = ex.Message, endpoint = Describe(config, registry.GetById(id), lifecycle) });
            }
            return Results.Ok(Describe(config, endpoint, lifecycle));
        });

        endpoints.MapPost("/{id}/stop", async (string id, IEndpointConfigStore store, IEndpointRegistry registry,
            IEndpointLifecycleService lifecycle, CancellationToken ct) =>
        {
            var config = await FindAsync(store, id);
            if (config is null && registry.GetById(id) is null)
                return Results.NotFound();
            // The endpoint is read from the registry again after closing, so the reply shows its
            // state after the close.
            await lifecycle.CloseEndpointAsync(id, ct);
            return Results.Ok(Describe(config, registry.GetById(id), lifecycle));
        });

        endpoints.MapGet("/{id}/health", async (string id, IEndpointConfigStore store, IEndpointRegistry registry, CancellationToken ct) =>
        {
            // A live endpoint reports its own health; the store is read only when none is running.
            if (registry.GetById(id) is { } endpoint)
                return Results.Ok(await endpoint.CheckHealthAsync(ct));
            // A stored endpoint that was never created on this node is not running.
            return await FindAsync(store, id) is null ? Results.NotFound() : Results.Ok(EndpointHealth.Offline("Not running"));
        });

        endpoints.MapGet("/{id}/logs", async (string id, IEndpointConfigStore store, IEndpointRegistry registry, EndpointLogBuffer logs) =>
        {
            // The registry is checked first, so the store is loaded only for an endpoint that is
            // not running.
            if (registry.GetById(id) is null && await FindAsync(store, id) is null)
                return Results.NotFound();
            return Results.Ok(logs.GetRecent(id));
        });
    }

    /// <summary>
    /// The first config whose id matches ordinally, or null.
    /// </summary>
    private static async Task<EndpointConfig?> FindAsync(IEndpointConfigStore store, string id) =>
        (await store.LoadAllAsync()).FirstOrDefault(c => c.Id == id);

    /// <summary>A stored config (when there is one) with the live state of its endpoint on this node.</summary>
    private static object Describe(EndpointConfig? config, IShowEndpoint? endpoint, IEndpointLifecycleService lifecycle)
    {
        // Needs a config or an endpoint; saved values win over the endpoint's, and the endpoint
        // supplies the live fields.
        var id = config?.Id ?? endpoint!.Id;
        return new
        {
            id,
            providerType = config?.ProviderType ?? endpoint!.ProviderType,
            name = config?.Name ?? endpoint!.Name,
            autoStart = config?.AutoStart ?? false,
            properties = config?.Properties,
            assignedNodeId = config?.AssignedNodeId,
            stored = config is not null,
            assignedHere = config is null || lifecycle.IsAssignedToThisNode(config),
            isOpen = endpoint?.IsOpen ?? false,
            explicitlyStopped = lifecycle.IsExplicitlyStopped(id),
            kind = endpoint?.Kind,
            direction = endpoint?.Direction,
            health = endpoint?.Health,
            config = endpoint?.Config,
        };
    }
}
