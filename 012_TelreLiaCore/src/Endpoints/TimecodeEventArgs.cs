/*
 * Event payload carrying a timecode value and its frame rate, with a UTC timestamp set when the
 * object is created.
 */
using TelreLia.Core.Timecode;
using System;

namespace TelreLia.Core.Endpoints
{
    /// <summary>
    /// Event args for timecode events.
    /// </summary>
    public class TimecodeEventArgs : EventArgs
    {
        public Timecode.Timecode Timecode { get; init; }
        public FrameRate FrameRate { get; init; }
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    }
}
