using TelreLia.Core.Storage;

namespace TelreLia.Core.Scheduling;

/// <summary>
/// The show's schedules. Edits raise <see cref="Changed"/> with the schedule id; a recorded run
/// raises <see cref="RuntimeChanged"/> with the schedule as it stands after the run.
/// </summary>
public class ScheduleStore
{
    private readonly IRepository<Schedule> _repo;

    public ScheduleStore(IRepository<Schedule> repo) => _repo = repo;

    /// <summary>Raised with the schedule id after a save or delete.</summary>
    public event Action<string>? Changed;

    /// <summary>Raised with the schedule after a run has been recorded.</summary>
    public event Action<Schedule>? RuntimeChanged;

    public Task<IReadOnlyList<Schedule>> GetAllAsync() => _repo.GetAllAsync();

    /// <summary>The schedule with <paramref name="id"/>, or null.</summary>
    public Task<Schedule?> GetAsync(string id) => _repo.GetAsync(id);

    /// <summary>Creates or replaces the schedule, then raises <see cref="Changed"/>.</summary>
    public async Task<Schedule> SaveAsync(Schedule schedule)
    {
        await _repo.SaveAsync(schedule);
        Changed?.Invoke(schedule.Id);
        return schedule;
    }

    /// <summary>Deletes the schedule; false (and no event) for an unknown id.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (!await _repo.ExistsAsync(id)) return false;
        await _repo.DeleteAsync(id);
        Changed?.Invoke(id);
        return true;
    }

    /// <summary>Stores the schedule's run fields, then raises <see cref="RuntimeChanged"/>.</summary>
    public async Task SaveRunAsync(Schedule schedule)
    {
        await _repo.SaveAsync(schedule);
        RuntimeChanged?.Invoke(schedule);
    }
}
