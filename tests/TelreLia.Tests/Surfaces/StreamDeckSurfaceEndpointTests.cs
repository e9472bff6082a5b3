/*
 * Drives StreamDeckSurfaceEndpoint against virtual decks and the recording SurfaceTestDeckHost. It
 * covers opening and painting, key presses, long presses, encoder turns and presses with the LCD
 * strip, presses dropped while a network dock connects, and a failed open with no deck plugged.
 * Tests that plug a USB deck give it a fresh GUID serial so decks do not collide. They act on the
 * virtual deck and compare the triggers the host records.
 */
using Haukcode.StreamDeck;
using Haukcode.StreamDeck.Models;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Surfaces;

namespace TelreLia.Tests.Surfaces;

public class StreamDeckSurfaceEndpointTests
{
    private static StreamDeckSurfaceEndpoint Surface(SurfaceTestDeckHost host, string serial, Dictionary<string, string>? extra = null)
    {
        var props = new Dictionary<string, string> { ["serial"] = serial, ["deckId"] = host.Deck.Id };
        // Extra properties are copied over the defaults, so they can also replace serial or
        // deckId.
        foreach (var (k, v) in extra ?? new()) props[k] = v;
        return new StreamDeckSurfaceEndpoint("Desk", StreamDeckSurfaceProviders.Usb, props, host);
    }

    [Fact]
    public async Task Open_paints_every_key_and_a_key_press_runs_that_keys_action()
    {
        var serial = "SURF-" + Guid.NewGuid().ToString("N");
        using var deck = VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckXL, serial);
        var host = new SurfaceTestDeckHost(SurfaceTestDeckHost.Button(1, 2, "GO", "down"));
        await using var surface = Surface(host, serial);

        await surface.OpenAsync();

        Assert.True(surface.IsOpen);
        Assert.Equal(EndpointHealthState.Healthy, surface.Health.State);
        Assert.Equal(80, deck.Brightness);
        // Painting may finish after OpenAsync returns, so the test polls until all 32 XL keys,
        // blank ones included, have an image.
        await SurfaceTestWait.UntilAsync(() => Enumerable.Range(0, 32).All(k => deck.GetKeyImage(k) is not null), "all 32 keys painted");
        using var idle = deck.GetKeyImage(10)!;
        using var blank = deck.GetKeyImage(0)!;
        Assert.Equal((96, 96), (idle.Width, idle.Height));
        // Key 10 carries the GO button and key 0 is blank, so the mapped key must average more
        // than 10 luma above the blank one.
        Assert.True(SurfaceTestWait.MeanLuma(idle) > SurfaceTestWait.MeanLuma(blank) + 10, "the mapped key stands out from blank keys");

        deck.PressKey(10); // row 1, col 2 on the 8-column XL

        var trigger = await host.NextTriggerAsync();
        // Row 1, column 2 comes from key 10 on the XL's 8 columns, and a key event carries no step
        // count, so Steps is null.
        Assert.Equal(new SurfaceTrigger(host.Deck.Id, surface.Id, 1, 2, "down", null), trigger);
        // Press feedback: the held key is repainted brighter.
        await SurfaceTestWait.UntilAsync(() =>
        {
            using var held = deck.GetKeyImage(10)!;
            return SurfaceTestWait.MeanLuma(held) > SurfaceTestWait.MeanLuma(idle) + 20;
        }, "pressed key repainted brighter");

        deck.ReleaseKey(10);
        deck.PressKey(0); // no control there
        deck.ReleaseKey(0);
        // The 100 ms pause lets any trigger these presses might send arrive before the drain
        // checks there are none.
        await Task.Delay(100);
        Assert.Empty(host.DrainTriggers()); // "up" goes only to controls defining it; blank keys send nothing
    }

    [Fact]
    public async Task Long_press_fires_only_for_a_held_key_and_up_follows_release()
    {
        var serial = "SURF-" + Guid.NewGuid().ToString("N");
        using var deck = VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckOriginal, serial);
        var host = new SurfaceTestDeckHost(
            SurfaceTestDeckHost.Button(0, 0, "TAP", "down", "up", "longPress"),
            SurfaceTestDeckHost.Button(0, 1, "HOLD", "down", "up", "longPress"));
        await using var surface = Surface(host, serial);
        await surface.OpenAsync();

        // On the 5-column Original, key 0 is row 0, column 0 and key 1 is row 0, column 1. Key 0
        // is tapped and key 1 is held.
        deck.PressKey(0);
        deck.ReleaseKey(0);
        deck.PressKey(1);

        var id = host.Deck.Id;
        // The first three triggers are sent on separate tasks, so they are compared as a set. The
        // long press comes only after the hold time, so it is read alone next.
        Assert.Equal(new HashSet<SurfaceTrigger>
        {
            new(id, surface.Id, 0, 0, "down", null),
            new(id, surface.Id, 0, 0, "up", null),
            new(id, surface.Id, 0, 1, "down", null),
        }, await host.NextTriggersAsync(3));
        Assert.Equal(new SurfaceTrigger(id, surface.Id, 0, 1, "longPress", null), await host.NextTriggerAsync());
        deck.ReleaseKey(1);
        Assert.Equal(new SurfaceTrigger(id, surface.Id, 0, 1, "up", null), await host.NextTriggerAsync());
        Assert.Empty(host.DrainTriggers()); // the tapped key never long-pressed
    }
    [Fact]
    public async Task Encoders_drive_rotary_controls_in_row_then_column_order_and_the_lcd_is_painted()
    {
        var serial = "SURF-" + Guid.NewGuid().ToString("N");
        using var deck = VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckPlus, serial);
        var host = new SurfaceTestDeckHost(
            SurfaceTestDeckHost.Rotary(1, 0, "Master"),
            SurfaceTestDeckHost.Rotary(0, 3, "Music"));
        await using var surface = Surface(host, serial);
        await surface.OpenAsync();

        // The host lists rotary controls by row then column, so Music at (0,3) gets encoder 0 and
        // Master at (1,0) gets encoder 1. Turning encoder 1 by -3 is expected as rotateCcw with 3
        // steps on Master.
        deck.TurnEncoder(1, -3);
        deck.PressEncoder(0);
        deck.ReleaseEncoder(0);

        Assert.Equal(new HashSet<SurfaceTrigger>
        {
            new(host.Deck.Id, surface.Id, 1, 0, "rotateCcw", 3),
            new(host.Deck.Id, surface.Id, 0, 3, "press", null),
        }, await host.NextTriggersAsync(2));
        await SurfaceTestWait.UntilAsync(() => deck.GetLcdImage() is { Width: 800, Height: 100 }, "LCD strip painted");
    }

    [Fact]
    public async Task A_key_pressed_while_a_dock_connects_is_dropped()
    {
        var dockHost = "dock-" + Guid.NewGuid().ToString("N");
        var host = new SurfaceTestDeckHost(SurfaceTestDeckHost.Button(1, 2, "GO", "down"));
        var props = new Dictionary<string, string> { ["host"] = dockHost, ["deckId"] = host.Deck.Id };
        await using var surface = new StreamDeckSurfaceEndpoint("Dock", StreamDeckSurfaceProviders.Network, props, host);

        // Not awaited: the open is still pending while the network deck appears and its key is
        // pressed.
        var opening = surface.OpenAsync(); // waits for the dock to answer
        using var deck = VirtualStreamDeck.PlugNetwork(DeviceModel.StreamDeckXL, "SURF-DOCK", "Dock", dockHost, 5343);
        deck.PressKey(10);
        deck.ReleaseKey(10);
        await opening.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(surface.IsOpen);
        // The press and release made while the open was pending produced no trigger.
        Assert.Empty(host.DrainTriggers());
        deck.PressKey(10);
        Assert.Equal(new SurfaceTrigger(host.Deck.Id, surface.Id, 1, 2, "down", null), await host.NextTriggerAsync());
    }

    [Fact]
    public async Task A_missing_deck_fails_the_open()
    {
        var host = new SurfaceTestDeckHost();
        await using var surface = Surface(host, "SURF-ABSENT-" + Guid.NewGuid().ToString("N"));

        // OpenAsync does not throw here; the failure shows in IsOpen and Health instead.
        await surface.OpenAsync();

        Assert.False(surface.IsOpen);
        Assert.Equal(EndpointHealthState.Failed, surface.Health.State);
        Assert.Contains("not found on USB", surface.Health.Message);
    }
}
