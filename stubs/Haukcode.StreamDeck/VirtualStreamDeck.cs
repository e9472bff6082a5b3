// Part of the stand-in for Haukcode.StreamDeck (the package is not served and the hardware can't be had
// here): a simulated Stream Deck, plugged into a virtual USB port or a virtual network dock. It keeps
// the images it is sent and lets its holder press keys and turn encoders.
using Haukcode.StreamDeck.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Haukcode.StreamDeck;

/// <summary>
/// A simulated Stream Deck. While plugged, <see cref="StreamDeckLocator.EnumerateUsb"/> (USB) or
/// <see cref="Network.StreamDeckNetworkDiscovery"/> (network dock) finds it, and device objects
/// connected to it show their images on it and receive its input.
/// </summary>
public sealed class VirtualStreamDeck : IDisposable
{
    private static readonly object BusLock = new();
    private static readonly List<VirtualStreamDeck> Plugged = new();

    private readonly object _lock = new();
    private readonly List<StreamDeckDevice> _connections = new();
    private readonly Image<Rgba32>?[] _keyImages;
    private readonly bool[] _keys;
    private readonly bool[] _encoders;
    private Image<Rgba32>? _lcdImage;

    /// <summary>Raised after a deck is plugged or unplugged.</summary>
    internal static event Action? BusChanged;

    private VirtualStreamDeck(DeviceModel model, string serialNumber, string? name, string? host, int port)
    {
        Info = DeviceCatalog.Get(model);
        SerialNumber = serialNumber;
        Name = name;
        Host = host;
        Port = port;
        _keyImages = new Image<Rgba32>?[Info.KeyCount];
        _keys = new bool[Info.KeyCount];
        _encoders = new bool[Info.EncoderCount];
    }

    /// <summary>Plugs a simulated <paramref name="model"/> into a USB port.</summary>
    public static VirtualStreamDeck PlugUsb(DeviceModel model, string serialNumber)
        => Plug(new VirtualStreamDeck(model, serialNumber, null, null, 0));

    /// <summary>Puts a simulated <paramref name="model"/> on a network dock answering at <paramref name="host"/>:<paramref name="port"/>.</summary>
    public static VirtualStreamDeck PlugNetwork(DeviceModel model, string serialNumber, string name, string host, int port)
        => Plug(new VirtualStreamDeck(model, serialNumber, name, host, port));

    private static VirtualStreamDeck Plug(VirtualStreamDeck deck)
    {
        lock (BusLock) Plugged.Add(deck);
        BusChanged?.Invoke();
        return deck;
    }

    /// <summary>Decks on the virtual USB ports, in the order they were plugged.</summary>
    internal static IReadOnlyList<VirtualStreamDeck> UsbDecks
    {
        get { lock (BusLock) return Plugged.Where(d => d.Host is null).ToList(); }
    }

    /// <summary>Decks on virtual network docks, in the order they were plugged.</summary>
    internal static IReadOnlyList<VirtualStreamDeck> NetworkDecks
    {
        get { lock (BusLock) return Plugged.Where(d => d.Host is not null).ToList(); }
    }

    internal DeviceInfo Info { get; }

    /// <summary>Model simulated.</summary>
    public DeviceModel Model => Info.Model;

    /// <summary>Serial number reported.</summary>
    public string SerialNumber { get; }

    /// <summary>Dock name announced on the network (network decks only).</summary>
    public string? Name { get; }

    /// <summary>Dock host (network decks only).</summary>
    public string? Host { get; }

    /// <summary>Dock port (network decks only).</summary>
    public int Port { get; }

    /// <summary>Backlight last set, 0-100 percent.</summary>
    public byte Brightness { get; private set; } = 100;

    /// <summary>Whether the deck is still plugged.</summary>
    public bool IsPlugged
    {
        get { lock (BusLock) return Plugged.Contains(this); }
    }

    /// <summary>A copy of the image last shown on <paramref name="keyIndex"/>, or null when the key is blank.</summary>
    public Image<Rgba32>? GetKeyImage(int keyIndex)
    {
        lock (_lock) return _keyImages[keyIndex]?.Clone();
    }

    /// <summary>A copy of the image last shown on the LCD strip, or null when it is blank.</summary>
    public Image<Rgba32>? GetLcdImage()
    {
        lock (_lock) return _lcdImage?.Clone();
    }

    /// <summary>Pushes key <paramref name="keyIndex"/> down.</summary>
    public void PressKey(int keyIndex) => SetKey(keyIndex, true);

    /// <summary>Lets key <paramref name="keyIndex"/> up.</summary>
    public void ReleaseKey(int keyIndex) => SetKey(keyIndex, false);

    /// <summary>Pushes encoder <paramref name="encoderIndex"/> in.</summary>
    public void PressEncoder(int encoderIndex) => SetEncoder(encoderIndex, true);

    /// <summary>Lets encoder <paramref name="encoderIndex"/> out.</summary>
    public void ReleaseEncoder(int encoderIndex) => SetEncoder(encoderIndex, false);

    /// <summary>Turns encoder <paramref name="encoderIndex"/> by <paramref name="detents"/> (positive = clockwise).</summary>
    public void TurnEncoder(int encoderIndex, sbyte detents)
    {
        var deltas = new sbyte[Info.EncoderCount];
        deltas[encoderIndex] = detents;
        foreach (var connection in Connections())
            connection.OnEncoderRotations(deltas);
    }

    /// <summary>Unplugs the deck: its connections report <see cref="ConnectionState.Disconnected"/>.</summary>
    public void Unplug()
    {
        bool removed;
        lock (BusLock) removed = Plugged.Remove(this);
        if (removed) BusChanged?.Invoke();
    }

    /// <summary>Unplugs the deck.</summary>
    public void Dispose() => Unplug();

    private void SetKey(int keyIndex, bool down)
    {
        bool[] snapshot;
        lock (_lock)
        {
            _keys[keyIndex] = down;
            snapshot = (bool[])_keys.Clone();
        }
        foreach (var connection in Connections())
            connection.OnButtons((bool[])snapshot.Clone());
    }

    private void SetEncoder(int encoderIndex, bool pressed)
    {
        bool[] snapshot;
        lock (_lock)
        {
            _encoders[encoderIndex] = pressed;
            snapshot = (bool[])_encoders.Clone();
        }
        foreach (var connection in Connections())
            connection.OnEncoderPresses((bool[])snapshot.Clone());
    }

    private List<StreamDeckDevice> Connections()
    {
        lock (_lock) return _connections.ToList();
    }

    internal void Attach(StreamDeckDevice connection)
    {
        lock (_lock) _connections.Add(connection);
    }

    internal void Detach(StreamDeckDevice connection)
    {
        lock (_lock) _connections.Remove(connection);
    }

    internal void ShowKey(int keyIndex, Image<Rgba32> image)
    {
        if ((uint)keyIndex >= (uint)_keyImages.Length)
            throw new ArgumentOutOfRangeException(nameof(keyIndex), keyIndex, $"{Model} has {_keyImages.Length} keys");
        var copy = image.Clone();
        lock (_lock)
        {
            _keyImages[keyIndex]?.Dispose();
            _keyImages[keyIndex] = copy;
        }
    }

    internal void ShowLcd(Image<Rgba32> image)
    {
        if (Info.LcdWidth == 0)
            throw new InvalidOperationException($"{Model} has no LCD strip");
        var copy = image.Clone();
        lock (_lock)
        {
            _lcdImage?.Dispose();
            _lcdImage = copy;
        }
    }

    internal void SetBrightness(byte percent)
    {
        lock (_lock) Brightness = Math.Min(percent, (byte)100);
    }

    internal void Clear()
    {
        lock (_lock)
        {
            for (var i = 0; i < _keyImages.Length; i++)
            {
                _keyImages[i]?.Dispose();
                _keyImages[i] = null;
            }
            _lcdImage?.Dispose();
            _lcdImage = null;
        }
    }
}
