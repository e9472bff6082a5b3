namespace TelreLia.Core.Storage;

/// <summary>
/// Marker across every path-backed repository (endpoints, slots, hotkeys, scripts) so
/// cluster-wide desired-state distribution
/// can flush a batched mutation before hashing it, and rebind to a new directory without
/// each multi-MB repository needing its own save-and-reload code path.
/// </summary>
public interface IReloadableRepository
{
    /// <summary>Drains any pending/batched mutation synchronously before the caller
    /// reads this repository's contents (e.g. a cluster desired-state hash) or swaps
    /// its directory out from under it. A no-op only when nothing has changed since
    /// the last flush/load.</summary>
    Task FlushAsync();

    /// <summary>
    /// Reloads from the currently-configured directory when <paramref name="newDirectory"/>
    /// is null (cluster desired-state pull-sync after writing every repository's new
    /// contents to its own lexicographically sorted file), or rebinds to
    /// <paramref name="newDirectory"/> and loads that instead (an endpoint-level
    /// variable data-folder move, where the repository itself owns which directory it
    /// currently points at).
    /// </summary>
    Task ReloadAsync(string? newDirectory = null);
}
