namespace TelreLia.Io.Intercom;

/// <summary>Lifecycle state of a LiveKit server as <see cref="LiveKitServerManager"/> reports it.</summary>
public enum LiveKitStatus
{
    Disabled,
    Starting,
    Running,
    Degraded,
    Restarting,
    Unhealthy,
    Adopted,
}
