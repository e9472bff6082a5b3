using TelreLia.Core.Audio;

namespace TelreLia.Io.Audio.Services;

/// <summary>
/// Where a sequence stands: its state, the cue that ran last (<see cref="CurrentCueId"/>) and the
/// cue the next Go runs (<see cref="NextCueId"/>, null past the last cue).
/// </summary>
public sealed record SequenceRunState(Guid SequenceId, SequenceState State, Guid? CurrentCueId, Guid? NextCueId);
