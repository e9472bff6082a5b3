namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>The resolved ST 2110-30 layout: how the device's channels are split over streams and packets.</summary>
public sealed record Smpte2110PackingPlan(int DeviceChannels,
                                          int ChannelsPerStream,
                                          int StreamCount,
                                          int FramesPerPacket,
                                          double PacketTimeMs,
                                          Smpte2110ConformanceLevel Level,
                                          bool JumboFrames,
                                          IReadOnlyList<Smpte2110StreamSlice> Streams);
