namespace TelreLia.Core.Audio;

/// <summary>
/// One cue of a <see cref="Sequence"/>: what it does (<see cref="Action"/>) and when it runs
/// (<see cref="Timing"/>).
/// </summary>
public class SequenceCue
{
    /// <summary>Unique identifier for this cue.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name of the cue.</summary>
    public string Name { get; set; } = "";

    /// <summary>What the cue does when it runs.</summary>
    public CueActionType Action { get; set; } = CueActionType.Play;

    /// <summary>
    /// Manual waits for a go; Delay runs <see cref="DelayMs"/> after the cue before it ran;
    /// Follow runs when the player of the cue before it ends; AutoFollowTime runs
    /// <see cref="DelayMs"/> after the player of the cue before it started.
    /// </summary>
    public CueTimingType Timing { get; set; } = CueTimingType.Manual;

    /// <summary>Wait in milliseconds for Delay, AutoFollowTime and Wait cues.</summary>
    public int DelayMs { get; set; }

    /// <summary>Library file a Play or FadeIn cue starts.</summary>
    public Guid? AudioFileId { get; set; }

    /// <summary>Playback volume (0..1) of a started file, or the target of a FadeTo/FadeIn.</summary>
    public float Volume { get; set; } = 1f;

    /// <summary>Fade length in milliseconds for the fade actions.</summary>
    public int FadeMs { get; set; }

    /// <summary>
    /// Cue whose player a Pause/Resume/Stop/Fade cue acts on (all players of the sequence when
    /// null), or the cue a GoTo cue moves to.
    /// </summary>
    public Guid? TargetCueId { get; set; }
}
