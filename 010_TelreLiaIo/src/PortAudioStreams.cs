namespace TelreLia.Io;

/// <summary>
/// Teardown helpers for PortAudio streams that never throw, for use in finally blocks and failure paths
/// where the stream may be half-built, already stopped or already closed.
/// </summary>
public static class PortAudioStreams
{
    /// <summary>Stops the stream if it runs, then disposes it; a null stream is ignored.</summary>
    public static void SafeStopAndDispose(PortAudioSharp.Stream? stream)
    {
        if (stream is null)
            return;

        try
        {
            stream.Stop();
        }
        catch (Exception)
        {
            // Not started, already stopped, or already closed.
        }

        SafeDispose(stream);
    }

    /// <summary>Disposes the stream without stopping it first; a null stream is ignored.</summary>
    public static void SafeDispose(PortAudioSharp.Stream? stream)
    {
        if (stream is null)
            return;

        try
        {
            stream.Dispose();
        }
        catch (Exception)
        {
            // Already closed.
        }
    }
}
