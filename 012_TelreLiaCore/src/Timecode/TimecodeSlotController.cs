/*
 * Defines a slot's playback states and the sync status it can report.
 */
namespace TelreLia.Core.Timecode;

public enum SlotState { Stopped, Playing, Paused, Following }
public enum SyncStatus { Offline, Syncing, Synced, Drifting, Lost, Internal, Locked }
