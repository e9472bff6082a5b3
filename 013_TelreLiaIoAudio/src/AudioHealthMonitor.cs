/*
 * Tracks whether audio output is healthy as one immutable state object, swapped under a lock and
 * announced through HealthChanged. SetHealthy does nothing when the state is already healthy.
 * SetUnhealthy always replaces the state with a new message and UTC timestamp, and it raises the
 * event again on repeated errors.
 */
namespace TelreLia.Io.Audio;

public class AudioHealthMonitor
{
    private readonly object _lock = new();
    private AudioHealthState _state = new();

    public event EventHandler<AudioHealthEventArgs>? HealthChanged;

    public AudioHealthState GetState()
    {
        lock (_lock) return _state;
    }

    public void SetHealthy()
    {
        lock (_lock)
        {
            if (_state.IsHealthy) return;
            _state = new AudioHealthState { IsHealthy = true };
        }
        // The event fires outside the lock and reads the state again, so a handler may see a newer
        // state that another thread set in between.
        HealthChanged?.Invoke(this, new AudioHealthEventArgs(GetState()));
    }

    public void SetUnhealthy(string errorMessage)
    {
        lock (_lock)
        {
            _state = new AudioHealthState
            {
                IsHealthy = false,
                ErrorMessage = errorMessage,
                LastErrorAt = DateTime.UtcNow
            };
        }
        HealthChanged?.Invoke(this, new AudioHealthEventArgs(GetState()));
    }
}

public class AudioHealthState
{
    public bool IsHealthy { get; init; } = true;
    public string? ErrorMessage { get; init; }
    public DateTime? LastErrorAt { get; init; }
}

public class AudioHealthEventArgs : EventArgs
{
    public AudioHealthState State { get; }

    public AudioHealthEventArgs(AudioHealthState state)
    {
        State = state;
    }
}
