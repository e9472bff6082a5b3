namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>One RTP stream's contiguous range of device channels.</summary>
public readonly record struct Smpte2110StreamSlice(int Index, int StartChannel1Based, int Channels);
