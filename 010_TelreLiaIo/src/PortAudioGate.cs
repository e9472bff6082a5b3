namespace TelreLia.Io;

/// <summary>
/// Process-wide lock around PortAudio's global state: every Initialize, Terminate and device open in the
/// process runs under <see cref="Lock"/> so they never overlap.
/// </summary>
public static class PortAudioGate
{
    /// <summary>The one lock all PortAudio users take.</summary>
    public static readonly object Lock = new();
}
