// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>A data packet another participant published.</summary>
public sealed class DataReceivedEventArgs(byte[] data, string? topic, RemoteParticipant? participant) : EventArgs
{
    /// <summary>The payload.</summary>
    public byte[] Data { get; } = data;

    /// <summary>The topic, or null when it was sent without one.</summary>
    public string? Topic { get; } = topic;

    /// <summary>The sender, or null when the server sent it.</summary>
    public RemoteParticipant? Participant { get; } = participant;
}
