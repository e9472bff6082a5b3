using System;

namespace TelreLia.Io.Audio;

/// <summary>
/// Exception related to audio device configuration.
/// </summary>
public class AudioDeviceException : Exception
{
    /// <summary>
    /// The inner exception is optional, so callers can wrap an underlying error or leave it out.
    /// </summary>
    public AudioDeviceException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
