/*
 * Defines whether a preset jump keeps playing and what an auto point does.
 */
namespace TelreLia.Core.Timecode;

public enum PresetBehavior { JumpAndPlay, JumpAndStop }
public enum AutoPointAction { Pause, Stop }
