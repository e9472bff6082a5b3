/*
 * Serves the interactive plugin instances that InteractiveService finds, plus the pages and files
 * under /ia. A config or persistence change is written to up to three places: the saved
 * EndpointConfig when one exists, the running instance's properties through
 * UpsertEndpointProperty, and the instance's live state. Media routes get their folder from
 * MediaFolderResolver, using the config snapshot and the saved properties (falling back to the
 * instance's own properties). Pages and package files go through BundledFile, which keeps paths
 * inside the installed package directory, and every file is sent through FileResult.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Secrets;
using TelreLia.Plugins;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/interactives</c>: the interactive plugin instances — their config, state, state
/// persistence and media folder — and <c>/ia/{systemId}</c>, the display and admin pages and the
/// bundled files their screens load.
/// </summary>
public static class InteractiveEndpoints
{
    /// <summary>
    /// Shared lookup from file extension to content type; FileResult falls back to
    /// application/octet-stream when the extension is unknown.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/interactives");

        group.MapGet("", (InteractiveService interactives) =>
            Results.Ok(interactives.GetAll().Select(e => Summary(e, interactives))));

        group.MapGet("/{id}", (string id, InteractiveService interactives) =>
        {
            // An id that InteractiveService does not know gets 404.
            if (interactives.Find(id) is not { } endpoint)
            {
                return Results.NotFound();
            }
            return Results.Ok(new
            {
                instance = Summary(endpoint, interactives),
                interactive = endpoint.Manifest.Interactive,
                config = endpoint.InteractiveConfigSnapshot,
                state = endpoint.InteractiveState,
                persistState = endpoint.PersistInteractiveState,
                clients = interactives.ClientsOf(id),
            });
        });

        // The incoming values are merged over the current config through the setup schema; an
        // inline SMB password moves into a secret, and the result is saved as iaConfig and handed
        // to the running instance.
        group.MapPut("/{id}/config", async (string id, Dictionary<string, JsonElement> body, InteractiveService interactives,
            IEndpointConfigStore store, ISecretStore secrets, CancellationToken ct) =>
        {
            // The pattern needs both a known instance and an interactive section in its manifest,
            // so an instance whose plugin declares none also gets 404.
            if (interactives.Find(id) is not { Manifest.Interactive: { } definition } endpoint)
            {
                return Results.NotFound();
            }
            // Each JSON value is turned into a plain value before merging.
            var incoming = body.ToDictionary(kv => kv.Key, kv => InteractiveConfig.FromJson(kv.Value));
            // The current snapshot is copied into nullable values, the form Merge takes.
            var current = endpoint.InteractiveConfigSnapshot.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
            var merged = InteractiveConfig.Merge(definition, current, incoming);

            var stored = await StoredConfigAsync(store, id);
            // Saved properties are preferred; without a saved config, the instance's own
            // properties are used, with null values turned into "".
            var properties = stored is not null
                ? new Dictionary<string, string>(stored.Properties)
                : endpoint.Config.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "");
            // Redaction runs before serializing, so the iaConfig written below holds the redacted
            // values.
            InteractiveFolderSecrets.RedactInPlace(merged, properties, secrets);
            properties[InteractiveConfig.ConfigProperty] = InteractiveConfig.Serialize(merged);
            // Without a saved config nothing reaches the store, and the change lives only on the
            // running instance.
            if (stored is not null)
            {
                await store.SaveAsync(stored with { Properties = properties });
            }
            // Mirrored onto the running instance so later reads of its properties, such as the
            // PropertiesAsync fallback, see the new config.
            endpoint.UpsertEndpointProperty(InteractiveConfig.ConfigProperty, properties[InteractiveConfig.ConfigProperty]);
            // The password reference is copied only when redaction left one in the properties.
            if (properties.TryGetValue(InteractiveConfig.FolderPasswordProperty, out var passwordRef))
            {
                endpoint.UpsertEndpointProperty(InteractiveConfig.FolderPasswordProperty, passwordRef);
            }
            // The instance gets string values, with null turned into "".
            await endpoint.UpdateInteractiveConfigAsync(merged.ToDictionary(kv => kv.Key, kv => kv.Value ?? ""), ct);
            // The reply is the merged config after redaction.
            return Results.Ok(merged);
        });

        group.MapPut("/{id}/state/{key}", async (string id, string key, JsonElement value, InteractiveService interactives,
            CancellationToken ct) =>
        {
            if (interactives.Find(id) is not { } endpoint)
            {
                return Results.NotFound();
            }
            // The key comes from the route and the value from the JSON body, converted to a plain
            // value.
            await endpoint.SetInteractiveStateAsync(key, InteractiveConfig.FromJson(value), ct);
            return Results.NoContent();
        });

        // Persistence is switched on the running instance and kept as iaPersistState, which the
        // instance reads when it is created again.
        group.MapPut("/{id}/persist", async (string id, InteractivePersistRequest body, InteractiveService interactives,
            IEndpointConfigStore store) =>
        {
            if (interactives.Find(id) is not { } endpoint)
            {
                return Results.NotFound();
            }
            // The running instance is switched first; the saved config is updated only when one
            // exists.
            endpoint.SetInteractiveStatePersistence(body.Enabled);
            var value = body.Enabled ? "true" : "false";
            endpoint.UpsertEndpointProperty(InteractiveConfig.PersistStateProperty, value);
            if (await StoredConfigAsync(store, id) is { } stored)
            {
                var properties = new Dictionary<string, string>(stored.Properties)
                {
                    [InteractiveConfig.PersistStateProperty] = value,
                };
                await store.SaveAsync(stored with { Properties = properties });
            }
            // The reply reads the flag back from the instance.
            return Results.Ok(new { persistState = endpoint.PersistInteractiveState });
        });

        group.MapGet("/{id}/media", async (string id, bool? recursive, InteractiveService interactives,
            IEndpointConfigStore store, MediaFolderResolver folders) =>
        {
            if (interactives.Find(id) is not { } endpoint)
            {
                return Results.NotFound();
            }
            // A resolver error gives 400; a null folder with no error means no folder is set,
            // which lists as empty.
            var folder = folders.Resolve(endpoint.InteractiveConfigSnapshot, await PropertiesAsync(store, endpoint), out var error);
            if (error is not null)
            {
                return Results.BadRequest(new { error });
            }
            // Without the query value the listing is not recursive.
            return Results.Ok(folder is null ? [] : InteractiveMediaFolder.List(folder, recursive ?? false));
        });

        group.MapGet("/{id}/media/{**path}", async (string id, string path, InteractiveService interactives,
            IEndpointConfigStore store, MediaFolderResolver folders, HeicJpegCache heic, MovMp4Cache mov) =>
        {
            if (interactives.Find(id) is not { } endpoint)
            {
                return Results.NotFound();
            }
            var folder = folders.Resolve(endpoint.InteractiveConfigSnapshot, await PropertiesAsync(store, endpoint), out var error);
            if (error is not null)
            {
                return Results.BadRequest(new { error });
            }
            // A missing folder and a path that does not resolve to a file both give 404.
            if (folder is null || InteractiveMediaFolder.ResolveFile(folder, path) is not { } file)
            {
                return Results.NotFound();
            }
            try
            {
                // Browsers show neither HEIC nor QuickTime, so those are served as their cached
                // JPEG and MP4 forms.
                var served = heic.ResolveJpegPath(file) ?? mov.ResolveMp4Path(file) ?? file;
                // The HEIC cache is tried first, then the MOV cache, and the file itself is served
                // when neither gives a path.
                return FileResult(served);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from this step becomes a 400 carrying its message.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The display and admin pages; when the instance requires its key, a page needs ?k=<iaKey>.
        app.MapGet("/ia/{systemId}/display/{surfaceId}", (string systemId, string surfaceId, string? k,
            InteractiveService interactives) => SurfacePage(interactives, systemId, surfaceId, k, d => d.Displays));
        app.MapGet("/ia/{systemId}/admin/{surfaceId}", (string systemId, string surfaceId, string? k,
            InteractiveService interactives) => SurfacePage(interactives, systemId, surfaceId, k, d => d.Admins));

        // Package files are found by instance id and served through BundledFile's path check.
        app.MapGet("/ia/{systemId}/files/{**path}", (string systemId, string path, InteractiveService interactives) =>
            interactives.Find(systemId) is { } endpoint ? BundledFile(endpoint, path) : Results.NotFound());
    }

    private static IResult SurfacePage(InteractiveService interactives, string systemId, string surfaceId, string? key,
        Func<PluginInteractiveDef, List<InteractiveSurfaceDef>> surfaces)
    {
        if (interactives.Find(systemId) is not { Manifest.Interactive: { } definition } endpoint)
        {
            return Results.NotFound();
        }
        // Surface ids match without regard to case; the selector picks the displays or the admins
        // list.
        var surface = surfaces(definition).FirstOrDefault(d => string.Equals(d.Id, surfaceId, StringComparison.OrdinalIgnoreCase));
        if (surface is null)
        {
            return Results.NotFound();
        }
        // The key is checked only when the key-required property is exactly "1", and it must match
        // ordinally; a mismatch gives 403.
        if (Property(endpoint, InteractiveConfig.KeyRequiredProperty) == "1"
            && !string.Equals(key, Property(endpoint, InteractiveConfig.KeyProperty), StringComparison.Ordinal))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        // The surface's entry file is served from the instance's package directory.
        return BundledFile(endpoint, surface.Entry);
    }

    private static object Summary(PluginEndpoint endpoint, InteractiveService interactives) => new
    {
        id = endpoint.Id,
        name = endpoint.Name,
        pluginId = endpoint.Manifest.Id,
        pluginName = endpoint.Manifest.Name,
        version = endpoint.PluginVersion,
        isOpen = endpoint.IsOpen,
        health = endpoint.Health,
        displays = endpoint.Manifest.Interactive?.Displays ?? [],
        admins = endpoint.Manifest.Interactive?.Admins ?? [],
        keyRequired = Property(endpoint, InteractiveConfig.KeyRequiredProperty) == "1",
        clientCount = interactives.ClientsOf(endpoint.Id).Count,
    };

    /// <summary>
    /// A missing property gives null; any other value is returned as its ToString.
    /// </summary>
    private static string? Property(PluginEndpoint endpoint, string key) =>
        endpoint.Config.TryGetValue(key, out var value) ? value?.ToString() : null;

    /// <summary>
    /// Reloads every saved config and takes the first ordinal id match.
    /// </summary>
    private static async Task<EndpointConfig?> StoredConfigAsync(IEndpointConfigStore store, string id) =>
        (await store.LoadAllAsync()).FirstOrDefault(c => c.Id == id);

    /// <summary>The instance's stored properties (they carry the folder password reference), else those it was created with.</summary>
    private static async Task<IReadOnlyDictionary<string, string>> PropertiesAsync(IEndpointConfigStore store, PluginEndpoint endpoint) =>
        (await StoredConfigAsync(store, endpoint.Id))?.Properties
        ?? endpoint.Config.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "");

    /// <summary>A file of the instance's installed package, refused when the path leaves the package folder.</summary>
    private static IResult BundledFile(PluginEndpoint endpoint, string relativePath)
    {
        // The root is made absolute and stripped of a trailing separator, so the prefix test below
        // adds exactly one separator.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(endpoint.VersionDirectory));
        // Backslashes become '/' and leading slashes are stripped so Combine cannot treat the path
        // as rooted; GetFullPath then resolves "..", turning "../x" under /p/v into /p/x.
        var full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('\\', '/').TrimStart('/')));
        // The path must start with the root plus a separator, so /p/x, a sibling like /p/v2, and
        // the root itself all give 404, as does a file that is not there.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
        {
            return Results.NotFound();
        }
        return FileResult(full);
    }

    /// <summary>
    /// Range processing lets clients request byte ranges, as media players do when seeking.
    /// </summary>
    private static IResult FileResult(string path) =>
        Results.File(path, ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream",
            enableRangeProcessing: true);
}
