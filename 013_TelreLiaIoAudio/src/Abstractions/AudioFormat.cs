namespace TelreLia.Io.Audio.Abstractions;

/// <summary>Sample rate, channel count and sample width of a PCM stream.</summary>
public sealed record AudioFormat(int SampleRate, int Channels, int BitsPerSample);
