/*
 * Tests the PIN lock of a Stream Deck surface: locking on open, refusing a wrong entry, unlocking
 * on the right one and ignoring entries during the back-off after repeated failures. It also
 * covers how plain PINs are validated and hashed, and how a small deck pages its digit pad. The
 * lock tests plug a virtual XL and type digits by pressing the keys the pad shows them on.
 */
using Haukcode.StreamDeck;
using Haukcode.StreamDeck.Models;
using TelreLia.Io.Surfaces;

namespace TelreLia.Tests.Surfaces;

public class StreamDeckPinLockTests
{
    private const string Pin = "2468";

    /// <summary>An XL surface that locks on connect with <see cref="Pin"/>.</summary>
    private static (StreamDeckSurfaceEndpoint Surface, SurfaceTestDeckHost Host) LockedSurface(string serial)
    {
        var host = new SurfaceTestDeckHost(SurfaceTestDeckHost.Button(0, 0, "GO", "down"));
        var props = new Dictionary<string, string?> { ["serial"] = serial, ["deckId"] = host.Deck.Id, ["pinCode"] = Pin };
        // HashPlainPinInPlace returns an error message for an invalid PIN and null on success, so
        // this asserts the PIN was accepted before the lock is switched on.
        Assert.Null(SurfacePin.HashPlainPinInPlace(props));
        props[SurfacePin.EnabledKey] = "true";
        props[SurfacePin.TimeoutKey] = "0";
        var surface = new StreamDeckSurfaceEndpoint("Desk", StreamDeckSurfaceProviders.Usb, props!, host);
        return (surface, host);
    }

    /// <summary>Types <paramref name="digits"/> on the XL's centred 3x4 pad (columns 2-4).</summary>
    private static void Type(VirtualStreamDeck deck, string digits)
    {
        foreach (var d in digits)
        {
            // On the 8-column XL, digit d sits on row (d-1)/3, column 2+(d-1)%3, and its key is
            // row*8+column. For '5' that is 1*8+2+1 = 11, for '9' it is 2*8+2+2 = 20, and '0' sits
            // alone on row 3, column 3, key 27.
            var key = d == '0' ? (3 * 8) + 3 : ((d - '1') / 3 * 8) + 2 + ((d - '1') % 3);
            deck.PressKey(key);
            deck.ReleaseKey(key);
        }
    }

    [Fact]
    public async Task A_wrong_pin_is_refused_and_the_right_one_unlocks()
    {
        var serial = "SURF-" + Guid.NewGuid().ToString("N");
        using var deck = VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckXL, serial);
        var (surface, host) = LockedSurface(serial);
        await using var _ = surface;
        var unlocked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        surface.LockChanged += locked => { if (!locked) unlocked.TrySetResult(); };

        await surface.OpenAsync();
        Assert.True(surface.IsLocked);

        Type(deck, "1357");
        Assert.True(surface.IsLocked);
        Type(deck, Pin);
        await unlocked.Task.WaitAsync(TimeSpan.FromSeconds(3));

        Assert.False(surface.IsLocked);
        Assert.Empty(host.DrainTriggers()); // pad presses never reached the page
        // Once unlocked, key 0 maps to the GO button again and its down trigger reaches the host.
        deck.PressKey(0);
        Assert.Equal("down", (await host.NextTriggerAsync()).Event);
    }

    [Fact]
    public async Task After_five_failures_entries_are_ignored_during_the_backoff()
    {
        var serial = "SURF-" + Guid.NewGuid().ToString("N");
        using var deck = VirtualStreamDeck.PlugUsb(DeviceModel.StreamDeckXL, serial);
        var (surface, _) = LockedSurface(serial);
        await using var __ = surface;
        await surface.OpenAsync();

        // Five wrong entries in a row start the back-off, so the correct PIN typed right after is
        // ignored.
        for (var i = 0; i < 5; i++) Type(deck, "1111");
        Type(deck, Pin);
        await Task.Delay(900); // past the 600 ms confirmation flash a correct entry would wait for

        Assert.True(surface.IsLocked);
        // UnlockOverride clears the lock even during the back-off.
        surface.UnlockOverride();
        Assert.False(surface.IsLocked);
    }

    [Fact]
    public void Plain_pins_are_validated_then_stored_only_as_a_salted_hash()
    {
        var props = new Dictionary<string, string?> { [SurfacePin.PlainKey] = "12a4" };
        // The invalid PIN is rejected with a message and removed, and no hash is written in its
        // place.
        Assert.Equal("PIN must be 4-8 digits", SurfacePin.HashPlainPinInPlace(props));
        Assert.False(props.ContainsKey(SurfacePin.PlainKey));
        Assert.False(props.ContainsKey(SurfacePin.HashKey));

        props[SurfacePin.PlainKey] = "0042";
        Assert.Null(SurfacePin.HashPlainPinInPlace(props));
        Assert.False(props.ContainsKey(SurfacePin.PlainKey));
        Assert.Equal("4", props[SurfacePin.LengthKey]);
        // Leading zeros count, so the length is 4. The hash is lowercased before Verify and still
        // matches, while a PIN one digit off does not.
        Assert.True(SurfacePin.Verify("0042", props[SurfacePin.SaltKey]!, props[SurfacePin.HashKey]!.ToLowerInvariant()));
        Assert.False(SurfacePin.Verify("0043", props[SurfacePin.SaltKey]!, props[SurfacePin.HashKey]!));
    }

    [Fact]
    public void A_small_deck_pages_the_pad_with_the_toggle_on_its_last_key()
    {
        var pad = new SurfacePinPad(3, 2);

        // Six keys hold five digits plus the toggle: page one shows 1-5 on keys 0-4, and page two
        // shows 6-9 then 0.
        Assert.Equal(new SurfacePinPad.PadKey(SurfacePinPad.PadKeyKind.PageToggle), pad.KeyAt(5));
        Assert.Equal(new SurfacePinPad.PadKey(SurfacePinPad.PadKeyKind.Digit, '5'), pad.KeyAt(4));
        pad.TogglePage();
        Assert.Equal(new SurfacePinPad.PadKey(SurfacePinPad.PadKeyKind.Digit, '6'), pad.KeyAt(0));
        Assert.Equal(new SurfacePinPad.PadKey(SurfacePinPad.PadKeyKind.Digit, '0'), pad.KeyAt(4));
    }
}
