/*
 * Ways a network output can address its receivers.
 */
namespace TelreLia.Io;

public enum NetworkOutputMode
{
    Broadcast,
    Unicast,
    Multicast
}
