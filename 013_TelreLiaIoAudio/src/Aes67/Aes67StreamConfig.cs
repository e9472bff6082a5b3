namespace TelreLia.Io.Audio.Aes67;

/// <summary>Per-endpoint AES67 stream parameters.</summary>
public sealed class Aes67StreamConfig
{
    public required string Id { get; init; }

    public required string Name { get; set; }

    /// <summary>Sink id the cue routing layer addresses the endpoint by.</summary>
    public string SinkId => "aes67:" + Id;

    /// <summary>
    /// Because of required, every initializer must still set this value, so the default never takes
    /// effect.
    /// </summary>
    public required string MulticastAddress { get; set; } = "239.69.83.67";

    public int Port { get; set; } = 5004;

    /// <summary>Defaults to 48 kHz, the AES67-2015 baseline.</summary>
    public int SampleRate { get; set; } = 48000;

    /// <summary>1–8 channels.</summary>
    public int Channels { get; set; } = 2;

    /// <summary>
    /// SDP payload type, 96–127. Default 96 is the first dynamic payload type.
    /// </summary>
    public byte PayloadType { get; set; } = 96;

    /// <summary>Packet time in ms — 0.125, 0.250, 0.333, 0.5, 1, 2, or 4 per the AES67-2015 spec.</summary>
    public double PacketTimeMs { get; set; } = 1.0;

    public bool Enabled { get; set; } = true;
}
