/*
 * Immutable value pairing a byte channel id with RGB bytes, compared by value.
 */
namespace TelreLia.Io.Dmx;

public readonly record struct HueChannelColor(byte ChannelId, byte R, byte G, byte B);
