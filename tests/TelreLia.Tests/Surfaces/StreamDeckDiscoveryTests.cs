/*
 * Plugs a virtual USB Stream Deck Mini and checks that discovery reports it with its six keys,
 * then checks it is gone once unplugged.
 */
using Haukcode.StreamDeck;
using Haukcode.StreamDeck.Models;
using TelreLia.Io.Surfaces;

namespace TelreLia.Tests.Surfaces;

public class StreamDeckDiscoveryTests
{
    [Fact]
    public async Task Lists_the_usb_deck_with_its_model_serial_and_keys()
    {
        var serial = "SURF-" + Guid.NewGuid().ToString("N");
        using (VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckMini, serial))
        {
            var found = await StreamDeckDiscovery.DiscoverAsync(TimeSpan.FromMilliseconds(50));

            Assert.Contains(new DiscoveredSurface("usb", "StreamDeckMini", serial, 6, null, null), found);
        }

        // The using block has disposed the virtual deck by here, so a discovery with the same 50
        // ms window must no longer list it.
        var after = await StreamDeckDiscovery.DiscoverAsync(TimeSpan.FromMilliseconds(50));
        Assert.DoesNotContain(after, s => s.Serial == serial);
    }
}
