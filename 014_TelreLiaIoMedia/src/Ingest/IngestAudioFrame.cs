namespace TelreLia.Io.Media.Ingest;


/// <summary>One decoded block of PCM audio (interleaved 16-bit) for analysis.</summary>
public sealed record IngestAudioFrame(byte[] Pcm16, int SampleRate, int Channels, int SampleCount);
