/*
 * Defines the audio enums for cue actions, cue timing, player and sequence state, and trigger
 * modes. None of them sets explicit numbers, so each enum's member order fixes its integer values.
 */
namespace TelreLia.Core.Audio;

public enum CueActionType
{
    Play,
    Pause,
    Stop,
    FadeIn,
    FadeOut,
    FadeTo,
    Resume,
    GoTo,
    Wait,
    StopAll
}

public enum CueTimingType
{
    Manual,
    Delay,
    Follow,
    AutoFollowTime
}

public enum PlayerState
{
    Playing,
    Paused,
    Fading,
    Stopped,
    Error
}

public enum SequenceState
{
    Idle,
    Running,
    Paused
}

public enum TriggerMode
{
    OneShot,
    Momentary,
    Toggle,
    Loop,
    LoopToggle
}
