/*
 * Common base for endpoint providers that tracks id, name, open flag, health and config, and
 * raises HealthChanged on each health update. The default OpenAsync and CloseAsync only flip
 * IsOpen and set Healthy or Offline; subclasses override them to do real work. A small
 * Task-to-ValueTask helper lets DisposeAsync reuse CloseAsync.
 */
using TelreLia.Core.Endpoints;

namespace TelreLia.Io;

/// <summary>Common base for built-in endpoint providers.</summary>
public abstract class EndpointBase : IShowEndpoint, IAsyncDisposable
{
    /// <summary>
    /// A random GUID until AssignId replaces it before open.
    /// </summary>
    public string Id { get; protected set; } = Guid.NewGuid().ToString();
    public string Name { get; protected set; }
    public abstract EndpointKind Kind { get; }
    public abstract EndpointDirection Direction { get; }
    public abstract string ProviderType { get; }
    public bool IsOpen { get; protected set; }
    public EndpointHealth Health { get; protected set; } = EndpointHealth.Offline();
    public IReadOnlyDictionary<string, object> Config { get; protected set; } = new Dictionary<string, object>();

    public event EventHandler<EndpointHealth>? HealthChanged;

    protected EndpointBase(string name)
    {
        Name = name;
    }

    /// <summary>Adopt a controller-assigned id before open.</summary>
    public void AssignId(string id)
    {
        // Ignored while open or for a blank id, so an open endpoint's id never changes.
        if (IsOpen || string.IsNullOrWhiteSpace(id))
            return;
        Id = id;
    }

    public virtual Task OpenAsync(CancellationToken ct = default)
    {
        IsOpen = true;
        SetHealth(EndpointHealth.Healthy());
        return Task.CompletedTask;
    }

    public virtual Task CloseAsync(CancellationToken ct = default)
    {
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
        return Task.CompletedTask;
    }

    public virtual Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
        => Task.FromResult(Health);

    /// <summary>
    /// Raised synchronously on the caller's thread, even when the health value has not changed.
    /// </summary>
    protected void SetHealth(EndpointHealth health)
    {
        Health = health;
        HealthChanged?.Invoke(this, health);
    }

    /// <summary>
    /// Clears IsOpen and records the failure message as Failed health.
    /// </summary>
    internal void OpenFailed(string message)
    {
        IsOpen = false;
        SetHealth(EndpointHealth.Failed(message));
    }

    /// <summary>
    /// Goes through CloseAsync, so a subclass's close logic also runs on dispose.
    /// </summary>
    public virtual ValueTask DisposeAsync() => CloseAsync().AsValueTask(ValueTask.CompletedTask);
}

internal static class TaskExtensions
{
    internal static ValueTask AsValueTask(this Task task, ValueTask fallback = default)
    {
        // A finished task returns without wrapping, and a faulted one rethrows its
        // AggregateException right away; a pending task is wrapped.
        if (task.IsCompleted)
        {
            if (task.IsFaulted)
                throw task.Exception!;
            return ValueTask.CompletedTask;
        }
        return new ValueTask(task);
    }
}
