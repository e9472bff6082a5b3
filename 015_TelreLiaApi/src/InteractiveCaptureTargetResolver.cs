using TelreLia.Io.Media;
using TelreLia.Plugins;

namespace TelreLia.Api;

/// <summary>
/// Resolves an interactive system id to its capture target: the interactive plugin instance with
/// that id, its first display surface, its access key (<c>iaKey</c>), whether the key is required
/// (<c>iaKeyRequired</c> = "1") and the ids of all its display surfaces.
/// </summary>
public sealed class InteractiveCaptureTargetResolver : IInteractiveCaptureTargetResolver
{
    private readonly InteractiveService _interactives;

    public InteractiveCaptureTargetResolver(InteractiveService interactives)
    {
        _interactives = interactives;
    }

    public Task<InteractiveCaptureTarget?> ResolveAsync(string systemId, CancellationToken ct = default)
    {
        var endpoint = _interactives.Find(systemId);
        if (endpoint?.Manifest.Interactive is not { } interactive)
        {
            return Task.FromResult<InteractiveCaptureTarget?>(null);
        }
        var displayIds = interactive.Displays.Select(d => d.Id).ToList();
        var key = endpoint.Config.TryGetValue(InteractiveConfig.KeyProperty, out var k) ? k?.ToString() ?? "" : "";
        var keyRequired = endpoint.Config.TryGetValue(InteractiveConfig.KeyRequiredProperty, out var r) && r?.ToString() == "1";
        return Task.FromResult<InteractiveCaptureTarget?>(new InteractiveCaptureTarget(
            endpoint.Id, displayIds.FirstOrDefault() ?? "", key, keyRequired, displayIds));
    }
}
