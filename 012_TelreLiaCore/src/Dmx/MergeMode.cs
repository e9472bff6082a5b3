/*
 * Defines the four DMX merge modes, with HTP first so it is the default.
 */
namespace TelreLia.Core.Dmx;

public enum MergeMode { HTP, LTP, Priority, Backup }
